using System.Collections.Generic;
using System.Linq;
using Cinch;
using MTDiagnosticTool;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class ConfigWizardTests
    {
        /// <summary>
        /// Configuration wizard: the settings handed to the wizard take the values edited on its
        /// pages when Finish is pressed, and go to the main window to be saved; closing the wizard
        /// copies the pages again and keeps the dead band set on the Deadband page, which the
        /// Mouse Options page then shows too.
        /// </summary>
        [Fact]
        public void FinishWritesThePagesIntoTheSettingsAndAsksToSaveThem()
        {
            SettingsModel settings = new SettingsModel();
            SettingsModel saved = null;
            Mediator.Instance.RegisterHandler<SettingsModel>("SaveWizardConfigurationDataMessage", s => saved = s);
            ConfigWizardViewModel wizard = new ConfigWizardViewModel(null, null);
            Mediator.Instance.NotifyColleagues<SettingsModel>("UpdateWizardConfigurationDataMessage", settings);

            wizard.Group1Command.Execute(null);
            MultiTouchSupportViewModel pipes = wizard.ConfigWizardPages.OfType<MultiTouchSupportViewModel>().Single();
            pipes.TouchTelreroEnableData = !settings.TouchTelreroEnableData;
            pipes.TouchWindowsEnableData = settings.TouchWindowsEnableData;
            wizard.Group2Command.Execute(null);
            DeadBandViewModel deadBand = wizard.ConfigWizardPages.OfType<DeadBandViewModel>().Single();
            deadBand.MouseDeadBand = settings.MouseDeadBand + 2;
            wizard.FinishPageCommand.Execute(null);
            Mediator.Instance.NotifyColleagues<SettingsModel>("UpdateSettingsConfigurationDataMessage", settings);

            Assert.Same(settings, saved);
            Assert.Equal(pipes.TouchTelreroEnableData, settings.TouchTelreroEnableData);
            Assert.Equal(pipes.TouchWindowsEnableData, settings.TouchWindowsEnableData);
            Assert.True(settings.UsbPipesDirty);
            Assert.Equal(deadBand.MouseDeadBand, settings.MouseDeadBand);
            wizard.Group3Command.Execute(null);
            Assert.Equal(deadBand.MouseDeadBand, wizard.ConfigWizardPages.OfType<MouseOptionsViewModel>().Single().MouseDeadBand);
        }

        /// <summary>
        /// Configuration wizard, Operating System page: the Mac transform box and the OS choice
        /// follow each other and a change of either is raised for both; the false that the radio
        /// button of the OS left behind writes keeps the OS chosen.
        /// </summary>
        [Fact]
        public void OsChoiceAndMacTransformRaiseEachOther()
        {
            ConfigWizardViewModel wizard = new ConfigWizardViewModel(null, null);
            wizard.Group1Command.Execute(null);
            OSViewModel os = wizard.ConfigWizardPages.OfType<OSViewModel>().Single();
            List<string> raised = new List<string>();
            os.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            os.TouchMacTransformEnable = true;
            Assert.Contains("IsMACOS", raised);
            Assert.Contains("IsWindows78", raised);

            raised.Clear();
            os.IsLinux = true;
            os.IsMACOS = false;
            Assert.Contains("TouchMacTransformEnable", raised);
            Assert.True(os.IsLinux);
            Assert.False(os.TouchMacTransformEnable);
        }
    }
}
