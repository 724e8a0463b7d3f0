using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigWizardOSView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigWizardOSView", typeof(ConfigWizardOSView))]
    public partial class ConfigWizardOSView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigWizardOSView), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// InitializeComponent loads the XAML, so named elements and bindings exist only after this
        /// call returns.
        /// </summary>
        public ConfigWizardOSView()
        {
            InitializeComponent();
        }

        #region Finalizer
        /// <summary>
        /// The finalizer runs on the finalizer thread, while DataContext belongs to the UI thread,
        /// so the work is marshalled there. A DataContext that is null or not
        /// ICinchDisposable is skipped.
        /// </summary>
        ~ConfigWizardOSView()
        {
            // Freeing, cleaning, managed and unmanaged resources
            this.Dispatcher.InvokeAsync(() => { (DataContext as ICinchDisposable)?.Dispose(); });
        }
        #endregion

        /// <summary>
        /// The getter casts the stored value, so only a WorkspaceData or null may be stored here.
        /// </summary>
        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
    }
}
