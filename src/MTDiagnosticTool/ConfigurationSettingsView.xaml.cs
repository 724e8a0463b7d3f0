/*
 * Code-behind for a settings user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace MTDiagnosticTool
{
    public partial class ConfigurationSettingsView : UserControl
    {
        #region Constructor
        public ConfigurationSettingsView()
        {
            InitializeComponent();
        }
        #endregion

    }
}
