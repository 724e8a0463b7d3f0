using System.Windows;
using System.Windows.Controls;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Interaction logic for ConfigWizardView.xaml
    /// </summary>
    public partial class ConfigWizardView : UserControl
    {
        /// <summary>
        /// Unlike the page views, this control has no finalizer, so it never disposes its
        /// DataContext itself.
        /// </summary>
        public ConfigWizardView()
        {
            InitializeComponent();
        }
    }
}
