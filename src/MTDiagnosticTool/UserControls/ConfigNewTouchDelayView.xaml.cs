/*
 * The constructor loads the new-touch-delay layout, workspace data sits in a dependency property,
 * and finalization hands the view model's disposal to the UI thread.
 */
using System.Windows.Controls;
using System.Windows;
using Cinch;
using System.Timers;

namespace MTDiagnosticTool.UserControls
{
    /// <summary>
    /// Interaction logic for ConfigNewTouchDelayView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigNewTouchDelayView", typeof(ConfigNewTouchDelayView))]
    public partial class ConfigNewTouchDelayView : UserControl, IWorkSpaceAware
    {
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigNewTouchDelayView),
                                        new FrameworkPropertyMetadata(null));

        public ConfigNewTouchDelayView()
        {
            InitializeComponent();
        }
        ~ConfigNewTouchDelayView()
        {
            // Queued rather than run here because the finalizer thread cannot touch DataContext;
            // only a DataContext implementing ICinchDisposable gets disposed.
            this.Dispatcher.InvokeAsync(() =>
                                                 {
                                                     (this.DataContext as ICinchDisposable)?.Dispose();
                                                 });
        }

        #region IWorkSpaceAware Members

        public WorkspaceData WorkSpaceContextualData
        {
            // The property is registered as object, so this cast needs the stored value to be a
            // WorkspaceData or null.
            get { return (WorkspaceData) GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        #endregion
    }
}
