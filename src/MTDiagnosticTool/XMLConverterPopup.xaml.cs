namespace MTDiagnosticTool
{
    using System.Windows;

    using Cinch;

    /// <summary>
    /// Interaction logic for XMLConverterPopup.xaml: picks a CSV file of LED data and the XML file the converter writes.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("XMLConverterPopup", typeof(XMLConverterPopup))]
    public partial class XMLConverterPopup : Window
    {
        public XMLConverterPopup()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
