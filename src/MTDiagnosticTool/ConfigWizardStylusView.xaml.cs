using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigWizardStylusView.xaml
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigWizardStylusView", typeof(ConfigWizardStylusView))]
    public partial class ConfigWizardStylusView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigWizardStylusView), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// InitializeComponent loads the XAML, so named elements and bindings exist only after this
        /// call returns.
        /// </summary>
        public ConfigWizardStylusView()
        {
            InitializeComponent();
        }

        #region Finalizer
        /// <summary>
        /// The finalizer runs on the finalizer thread, while DataContext belongs to the UI thread,
        /// so the work is marshalled there. A DataContext that is null or not
        /// ICinchDisposable is skipped.
        /// </summary>
        ~ConfigWizardStylusView()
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
