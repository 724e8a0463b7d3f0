/*
 * Registers an empty view model, built through its parameterless importing constructor, for lookup
 * by name.
 */
using System.Windows;
using MEFedMVVM.ViewModelLocator;
using Cinch;

namespace MTDiagnosticTool
{
    [ExportViewModel("DrawPopupViewModel")]
    class DrawPopupViewModel : ViewModelBase
    {
        [System.ComponentModel.Composition.ImportingConstructor]
        public DrawPopupViewModel()
        {
        }
    }
}
