/*
 * Code-behind for a WPF user control that Cinch finds by the view key in its attribute. It loads
 * its XAML, holds workspace data in a dependency property, and lets a text field accept only the
 * digits 0–9.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Cinch;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace MTDiagnosticTool
{
    /// <summary>
    /// ConfigAux2PortView.xaml.cs
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigAux2PortView", typeof(ConfigAux2PortView))]
    public partial class ConfigAux2PortView : UserControl, IWorkSpaceAware
    {
        static ConfigAux2PortView()
        {
        }

        #region Constructor

        public ConfigAux2PortView()
        {
            InitializeComponent();
        }
        #endregion

        #region Destructor

        /// <summary>
        /// Finalizers run off the UI thread, and DataContext belongs to the control's Dispatcher,
        /// so disposal is queued there without blocking. A null or non-disposable data context is
        /// skipped.
        /// </summary>
        ~ConfigAux2PortView()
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
            // The property is registered as object, so this cast throws if a value other than
            // WorkspaceData was stored. Null reads back as null.
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        /// <summary>
        /// WorkSpaceContextualData DependencyProperty
        /// </summary>
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigAux2PortView), new FrameworkPropertyMetadata((object)null));
        #endregion

        /// <summary>
        /// PreviewTextInput fires before text reaches the box, and setting Handled cancels it. For
        /// example, "5" has no non-digit, so it is kept, while "a" or "5a" matches and is dropped.
        /// </summary>
        void SizePreviewTextInput(object Sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}
