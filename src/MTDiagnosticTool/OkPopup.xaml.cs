namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for OkPopup.xaml: shows the caller's InfoPopupMessage until OK.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("OkPopup", typeof(OkPopup))]
    public partial class OkPopup : Window
    {
        public OkPopup()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
