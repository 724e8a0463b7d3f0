using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigCalibrationView.xaml: the "Contaminants" settings tab. Its DataContext is the
    /// main window view model, so it edits that view model's settings.
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigCalibrationView", typeof(ConfigCalibrationView))]
    public partial class ConfigCalibrationView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigCalibrationView), new FrameworkPropertyMetadata(null));

        public ConfigCalibrationView()
        {
            InitializeComponent();
        }

        public WorkspaceData WorkSpaceContextualData
        {
            get { return (WorkspaceData)GetValue(WorkSpaceContextualDataProperty); }
            set { SetValue(WorkSpaceContextualDataProperty, value); }
        }
    }
}
