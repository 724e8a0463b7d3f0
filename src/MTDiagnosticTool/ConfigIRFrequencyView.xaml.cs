/*
 * Code-behind for a WPF user control that Cinch finds by the view key in its attribute. It loads
 * its XAML and exposes workspace data through a dependency property. It disposes its data context
 * on the UI thread after finalization.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// ConfigIRFrequencyView.xaml.cs
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigIRFrequencyView", typeof(ConfigIRFrequencyView))]
    public partial class ConfigIRFrequencyView : UserControl, IWorkSpaceAware
    {
        static ConfigIRFrequencyView()
        {
        }

        #region Constructor

        public ConfigIRFrequencyView()
        {
            InitializeComponent();
        }
        #endregion

        #region Destructor

        /// <summary>
        /// DataContext is owned by the Dispatcher's thread, so the finalizer queues disposal there
        /// instead of reading it directly. Nothing happens if the data context is not
        /// ICinchDisposable.
        /// </summary>
        ~ConfigIRFrequencyView()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }
        #endregion

        #region WorkSpaceContextualData - Method Overrides

        /// <summary>
        /// WorkSpaceContextualData Get/Set
        /// </summary>
        public WorkspaceData WorkSpaceContextualData
        {
            // The property is registered as object, so reading back a stored value that is not
            // WorkspaceData throws here.
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        /// <summary>
        /// WorkSpaceContextualData DependencyProperty
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigIRFrequencyView), new FrameworkPropertyMetadata((object)null));
        #endregion
    }
}
