using System.Windows.Controls;

namespace MTDiagnosticTool.Views
{
    /// <summary>
    /// The diagnostic tab: hosts the device grid that MainWindowViewModel builds.
    /// </summary>
    public partial class DiagnosticView : UserControl
    {
        public DiagnosticView()
        {
            InitializeComponent();
        }
    }
}
