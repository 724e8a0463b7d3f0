/*
 * Code-behind for a WPF user control that Cinch finds by the view key in its attribute. It loads
 * its XAML and keeps workspace data in a dependency property. It hands disposal of its data
 * context to the UI thread when finalized.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// ConfigHoverView.xaml.cs
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigHoverView", typeof(ConfigHoverView))]
    public partial class ConfigHoverView : UserControl, IWorkSpaceAware
    {
        static ConfigHoverView()
        {
        }

        #region Constructor

        public ConfigHoverView()
        {
            InitializeComponent();
        }
        #endregion

        #region Destructor

        /// <summary>
        /// The finalizer thread cannot touch DataContext, which belongs to the Dispatcher, so
        /// disposal is queued there. A null or non-disposable data context is skipped.
        /// </summary>
        ~ConfigHoverView()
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
            // The property is registered as object, so this cast throws if a value of another type
            // was stored.
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        /// <summary>
        /// WorkSpaceContextualData DependencyProperty
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigHoverView), new FrameworkPropertyMetadata((object)null));
        #endregion
    }
}
