using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigWizardNewTouchDelayView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigWizardNewTouchDelayView", typeof(ConfigWizardNewTouchDelayView))]
    public partial class ConfigWizardNewTouchDelayView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigWizardNewTouchDelayView), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// InitializeComponent loads the XAML, so named elements and bindings exist only after this
        /// call returns.
        /// </summary>
        public ConfigWizardNewTouchDelayView()
        {
            InitializeComponent();
        }

        #region Finalizer
        /// <summary>
        /// The finalizer runs on the finalizer thread, and DataContext may only be read on the UI
        /// thread, so the work is marshalled there. A DataContext that is null or not
        /// ICinchDisposable is skipped.
        /// </summary>
        ~ConfigWizardNewTouchDelayView()
        {
            // Freeing, cleaning, managed and unmanaged resources
            this.Dispatcher.InvokeAsync(() => { (DataContext as ICinchDisposable)?.Dispose(); });
        }
        #endregion

        /// <summary>
        /// The getter casts the stored value, so only a WorkspaceData or null may be stored under
        /// this property.
        /// </summary>
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
    }
}
