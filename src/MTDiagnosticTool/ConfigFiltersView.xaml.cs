using System;
using System.Windows;
using System.Windows.Controls;
using Cinch;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigFiltersView.xaml: the "Motion" settings tab. Its DataContext is the
    /// main window view model, so it edits that view model's settings.
    /// </summary>
    [ViewnameToViewLookupKeyMetadataAttribute("ConfigFiltersView", typeof(ConfigFiltersView))]
    public partial class ConfigFiltersView : UserControl, IWorkSpaceAware
    {
        //WorkSpaceAware UI Pattern Injected UI ViewModel Property
        public static readonly DependencyProperty WorkSpaceContextualDataProperty =
            DependencyProperty.Register(
            "WorkSpaceContextualData",
            typeof(Object),
            typeof(ConfigFiltersView), new FrameworkPropertyMetadata(null));

        public ConfigFiltersView()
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
