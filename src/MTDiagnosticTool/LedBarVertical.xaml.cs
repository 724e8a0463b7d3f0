namespace MTDiagnosticTool
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LedBarVertical.xaml: the LEDs of one bar (DataContext a
    /// LedBarViewModel), each coloured by LedValueConverter against the window's view model.
    /// </summary>
    public partial class LedBarVertical : UserControl
    {
        public LedBarVertical()
        {
            InitializeComponent();
        }
    }
}
