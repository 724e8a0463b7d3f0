using System.Windows.Controls;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Content of the splash screen; created on the splash thread through this constructor.
    /// </summary>
    public partial class SplashView : UserControl
    {
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
