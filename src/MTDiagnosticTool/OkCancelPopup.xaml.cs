namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for OkCancelPopup.xaml: asks to go on with the caller's InfoPopupMessage; OK gives true, Cancel false.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("OkCancelPopup", typeof(OkCancelPopup))]
    public partial class OkCancelPopup : Window
    {
        public OkCancelPopup()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
