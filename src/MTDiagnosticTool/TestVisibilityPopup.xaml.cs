namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for TestVisibilityPopup.xaml: waits for the setup the LED visibility test requested; the test closes it when the setup arrives.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("TestVisibilityPopup", typeof(TestVisibilityPopup))]
    public partial class TestVisibilityPopup : Window
    {
        public TestVisibilityPopup()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
