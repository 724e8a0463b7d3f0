using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigMacModeView.xaml: the "Apple Settings" settings tab. Its DataContext is the
    /// main window view model, so it edits that view model's settings.
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigMacModeView", typeof(ConfigMacModeView))]
    public partial class ConfigMacModeView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigMacModeView), new FrameworkPropertyMetadata(null));

        public ConfigMacModeView()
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
