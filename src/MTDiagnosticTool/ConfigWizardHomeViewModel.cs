using Cinch;
using System.Windows;

namespace MTDiagnosticTool
{
    #region -- Config Wizard View Models --

    /// <summary>
    /// The view model for the wizard home.
    /// </summary>
    public class ConfigWizardHomeViewModel : PageBaseViewModel
    {
        /// <summary>
        /// Adds nothing to PageBaseViewModel. The separate type exists so the template selector can
        /// pick HomeTemplate for it.
        /// </summary>
        public ConfigWizardHomeViewModel()
        {
            
        }
    }

	#endregion
}
