/*
 * Code-behind for a device-upgrade popup window. It only loads its XAML, and a Cinch attribute
 * registers it under the name "UpgradeDevicesPopup".
 */
namespace MTDiagnosticTool
{
    using System.Windows.Controls;

    using Cinch;

    using MahApps.Metro.Controls;

    /// <summary>
    /// Interaction logic for UpgradeDevicesPopup.xaml
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("UpgradeDevicesPopup", typeof(UpgradeDevicesPopup))]
    public partial class UpgradeDevicesPopup : MetroWindow
    {
        public UpgradeDevicesPopup()
        {
            InitializeComponent();
        }
    }
}
