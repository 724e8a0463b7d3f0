using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigMouseOptionsView.xaml: the "Mouse Options" settings tab. Its DataContext is the
    /// main window view model, so it edits that view model's settings.
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigMouseOptionsView", typeof(ConfigMouseOptionsView))]
    public partial class ConfigMouseOptionsView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigMouseOptionsView), new FrameworkPropertyMetadata(null));

        public ConfigMouseOptionsView()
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
