using System;
using System.IO;
using Cinch;
using HidLibrary;
using MTDiagnosticTool;
using Telrero.USBLib;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class TestConfigurationTests : IDisposable
    {
        private readonly string versionFolder;

        public TestConfigurationTests()
        {
            // The media folder (App.config's MediaFolder) beside the program holds one folder a
            // firmware revision; the simulated controller reports 7.16.
            versionFolder = Path.Combine(Path.GetDirectoryName(typeof(XMLConfigReader).Assembly.Location), "Media", "7.16");
            Directory.CreateDirectory(versionFolder);
            File.WriteAllText(Path.Combine(versionFolder, "Frame42_config.xml"),
                "<Configuration><VersionNumber>7.16</VersionNumber><UsbBootDelay>5</UsbBootDelay><TouchConfidence>20</TouchConfidence></Configuration>");
            HidDevices.Controller = new SimulatedController { MediaName = "Frame42" };
            Assert.True(TelreroUSB.Instance.OpenDevice());
        }

        public void Dispose()
        {
            TelreroUSB.Instance.CloseDevice();
            Directory.Delete(versionFolder, true);
        }

        /// <summary>
        /// Configuration test: the settings read from the device pass when they match the media's
        /// configuration file and fail when one of them differs.
        /// </summary>
        [Fact]
        public void DeviceSettingsAreComparedWithTheMediaConfiguration()
        {
            int completed = 0;
            Mediator.Instance.RegisterHandler<ITest>("TestCompleteMessage", t => completed++);
            TestConfigurationViewModel test = new TestConfigurationViewModel(1, TestState.Active);

            test.StartTestCommand.Execute(new SettingsModel { UsbBootDelay = 5, TouchConfidence = 20 });
            Assert.Equal(TestStatus.Passed, test.Status);

            test.StartTestCommand.Execute(new SettingsModel { UsbBootDelay = 5, TouchConfidence = 21 });
            Assert.Equal(TestStatus.Failed, test.Status);
            Assert.Equal("Configuration parameter warning!", test.Message);
            Assert.Equal(2, completed);
        }

        /// <summary>
        /// Version test: the device passes when its revision is the one its media configuration
        /// names, and fails when the file names another.
        /// </summary>
        [Fact]
        public void DeviceRevisionIsComparedWithTheMediaConfiguration()
        {
            TestVersionViewModel test = new TestVersionViewModel(0, TestState.Active);
            test.StartTestCommand.Execute(null);
            Assert.Equal(TestStatus.Passed, test.Status);

            File.WriteAllText(Path.Combine(versionFolder, "Frame42_config.xml"), "<Configuration><VersionNumber>7.20</VersionNumber></Configuration>");
            test.StartTestCommand.Execute(null);
            Assert.Equal(TestStatus.Failed, test.Status);
            Assert.Equal("Version number does not match Rev 7.20", test.Message);
        }
    }
}
