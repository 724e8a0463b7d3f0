/*
 * Code-behind that loads the XAML layout, carries workspace data through a dependency property for
 * the IWorkSpaceAware contract, and disposes the view model when the control is finalized.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Cinch;
using NLog;

namespace MTDiagnosticTool.UserControls
{
    /// <summary>
    /// Interaction logic for ConfigDeadBandView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadata("ConfigDeadBandView", typeof(ConfigDeadBandView))]
    public partial class ConfigDeadBandView : UserControl, IWorkSpaceAware
    {
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register("WorkSpaceContextualData", typeof(object), typeof(ConfigDeadBandView),
                                        new FrameworkPropertyMetadata(null));

        public ConfigDeadBandView()
        {
            InitializeComponent();
        }
        ~ConfigDeadBandView()
        {
            // The finalizer runs off the UI thread, so the disposal is queued to the control's
            // Dispatcher, where DataContext may be read; a null or non-ICinchDisposable
            // DataContext is skipped.
            this.Dispatcher.InvokeAsync(() =>
            {
                (this.DataContext as ICinchDisposable)?.Dispose();
            });
        }

        #region IWorkSpaceAware Members

        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
        #endregion

    }
}
