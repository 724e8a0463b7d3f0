using System.IO;
using System.Linq;
using Cinch;
using MTDiagnosticTool;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class SettingsLoadSaveTests
    {
        /// <summary>
        /// The right-click sensitivity is one value: the Mouse Options tab and the XML files use
        /// the double, the device load and save its byte, ten times it.
        /// </summary>
        [Fact]
        public void RightClickSensitivityIsOneValueUnderBothNames()
        {
            SettingsModel settings = new SettingsModel();
            Assert.Equal(20, settings.MouseRightClickSensitivityEx);

            settings.MouseRightClickSensitivityEx = 15;
            Assert.Equal(1.5, settings.MouseRightClickSensitivity);

            settings.MouseRightClickSensitivity = 2.7;
            Assert.Equal(27, settings.MouseRightClickSensitivityEx);
        }

        /// <summary>
        /// A profile from the device's configuration file is laid over the current settings: the
        /// values it names change, the calibration and rotation it does not name stay.
        /// </summary>
        [Fact]
        public void ProfileIsLaidOverTheCurrentSettings()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<Configuration><FilterDepth>4</FilterDepth></Configuration>");
            SettingsModel current = new SettingsModel();
            current.M13 = 120f;
            current.ScreenRotation = ScreenOrientation.Portrait;
            try
            {
                SettingsModel settings = XMLConfigReader.Instance.CreateSettingsFromFile(path, current.Clone());

                Assert.Equal(4, settings.FilterDepth);
                Assert.Equal(120f, settings.M13);
                Assert.Equal(ScreenOrientation.Portrait, settings.ScreenRotation);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// The wizard's pages are filled with the device's pipes and shadow values, so Finish
        /// turns no pipe on, and the shadow page's fields reach the settings.
        /// </summary>
        [Fact]
        public void WizardCarriesPipesAndShadowFieldsBothWays()
        {
            SettingsModel settings = new SettingsModel();
            settings.MinimumShadow = 7;
            ConfigWizardViewModel wizard = new ConfigWizardViewModel(null, null);
            Mediator.Instance.NotifyColleagues<SettingsModel>("UpdateWizardConfigurationDataMessage", settings);

            wizard.Group2Command.Execute(null);
            ShadowViewModel shadow = wizard.ConfigWizardPages.OfType<ShadowViewModel>().Single();
            Assert.Equal(7, shadow.MinimumShadow);
            shadow.SeparationThreshold = 15;
            wizard.FinishPageCommand.Execute(null);

            Assert.Equal(15, settings.SeparationThreshold);
            Assert.False(settings.MouseEnablePipe);
            Assert.False(settings.UsbPipesDirty);
        }
    }
}
