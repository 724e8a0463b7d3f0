namespace MTDiagnosticTool
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LedBarHorizontal.xaml: the LEDs of one bar (DataContext a
    /// LedBarViewModel), each coloured by LedValueConverter against the window's view model.
    /// </summary>
    public partial class LedBarHorizontal : UserControl
    {
        public LedBarHorizontal()
        {
            InitializeComponent();
        }
    }
}
