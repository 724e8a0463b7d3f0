namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for AboutPopup.xaml: the program's name and version.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("AboutPopup", typeof(AboutPopup))]
    public partial class AboutPopup : Window
    {
        public AboutPopup()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
