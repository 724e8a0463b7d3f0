/*
 * Code-behind for a popup window that shows a test report. It only loads its XAML, and a Cinch
 * attribute registers it under the name "TestReportPopup".
 */
namespace MTDiagnosticTool
{
    using Cinch;
    using MahApps.Metro.Controls;

    /// <summary>
    /// Interaction logic for TestReportPopup.xaml
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("TestReportPopup", typeof (TestReportPopup))]
    public partial class TestReportPopup : MetroWindow
    {
        public TestReportPopup()
        {
            InitializeComponent();
        }
    }
}
