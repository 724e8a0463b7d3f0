/*
 * A modal popup found under the key "InformationPopup". OK sets DialogResult to true, which closes
 * a window shown with ShowDialog.
 */
namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for InformationPopup.xaml: shows the caller's InfoPopupMessage.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("InformationPopup", typeof(InformationPopup))]
    public partial class InformationPopup : Window
    {
        public InformationPopup()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
