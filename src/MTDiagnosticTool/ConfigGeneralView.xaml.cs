using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigGeneralView.xaml: the "USB Boot Delay" settings tab. Its DataContext is the
    /// main window view model, so it edits that view model's settings.
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigGeneralView", typeof(ConfigGeneralView))]
    public partial class ConfigGeneralView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigGeneralView), new FrameworkPropertyMetadata(null));

        public ConfigGeneralView()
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
