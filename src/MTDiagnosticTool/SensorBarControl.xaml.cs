namespace MTDiagnosticTool
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SensorBarControl.xaml: one sensor bar (DataContext a
    /// SensorBarViewModel) with a button per camera that selects it.
    /// </summary>
    public partial class SensorBarControl : UserControl
    {
        public SensorBarControl()
        {
            InitializeComponent();
        }
    }
}
