/*
 * Checks two tests of the diagnostic tool against fixed inputs. The first test grades each LED of
 * a camera with SettingsModel.GetLedStatus against a setup camera. It then runs
 * TestVisibilityViewModel over a sensor bar that holds that camera. The second test writes a media
 * configuration file beside the program, opens a simulated device that names that file, and runs
 * TestVersionViewModel with a setup of two bars. Other test classes also set the simulated
 * controller and the open device, so the second test closes and deletes what it made whatever the
 * outcome.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidLibrary;
using MTDiagnosticTool;
using Telrero.USBLib;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class LedVisibilityAndVersionTests
    {
        /// <summary>
        /// LED visibility test: each LED gets the status the LED bars show against its band in
        /// the setup camera, and the test fails on the bad ones of the sensor bars it is handed.
        /// </summary>
        [Fact]
        public void LedStatusAgainstTheSetupDecidesTheVisibilityTest()
        {
            Camera setupCamera = new Camera(0, 4);
            for (int i = 0; i < 4; i++)
            {
                // Every setup LED is visible, reads 100 and has the band 50 to 150, so only the
                // tested LEDs' own values and visibility decide their grades.
                setupCamera.Leds.Add(i, new Led(i, 100, true) { Min = 50, Max = 150 });
            }
            SettingsModel settings = new SettingsModel { UseLEDRangeValues = true, VisibilityUsage = VisibilityUsage.File };
            CameraViewModel camera = new CameraViewModel();
            camera.Leds = new Dictionary<int, Led> { { 0, new Led(0, 100, true) }, { 1, new Led(1, 200, true) }, { 2, new Led(2, 20, true) }, { 3, new Led(3, 100, false) } };
            foreach (Led led in camera.Leds.Values)
            {
                led.Status = settings.GetLedStatus(led, setupCamera);
            }
            // Traced: 100 lies within 50 to 150 and is Good. 200 is above the band and 20 below
            // it, so both are Bad. LED 3 reads 100 but is not visible, and it is Bad too.
            Assert.Equal(new[] { LEDVisibilityStatus.Good, LEDVisibilityStatus.Bad, LEDVisibilityStatus.Bad, LEDVisibilityStatus.Bad },
                camera.Leds.Values.Select(l => l.Status).ToArray());

            SensorBarViewModel bar = new SensorBarViewModel(0);
            bar.Cameras.Add(camera);
            TestVisibilityViewModel test = new TestVisibilityViewModel(null, null, 3, TestState.Active);
            test.SensorBars = new Dictionary<int, SensorBarViewModel> { { 0, bar } };
            test.SetupComplete = true;
            test.StartTestCommand.Execute(null);
            Assert.Equal(TestStatus.Failed, test.Status);
            // The count in the message is the three Bad LEDs of the one bar.
            Assert.Equal("Warning: 3 Leds", test.Message);
        }

        /// <summary>
        /// Version test: with the setup handed to it, a slave bar of another revision than the
        /// media configuration names fails it.
        /// </summary>
        [Fact]
        public void SlaveOfAnotherRevisionFailsTheVersionTest()
        {
            string versionFolder = Path.Combine(Path.GetDirectoryName(typeof(XMLConfigReader).Assembly.Location), "Media", "7.16");
            Directory.CreateDirectory(versionFolder);
            File.WriteAllText(Path.Combine(versionFolder, "Frame43_config.xml"),
                "<Configuration><VersionNumber>7.16</VersionNumber><Slaves VersionNumber=\"1.02\" /></Configuration>");
            HidDevices.Controller = new SimulatedController { MediaName = "Frame43" };
            Assert.True(TelreroUSB.Instance.OpenDevice());
            try
            {
                Configuration setup = new Configuration();
                setup.SensorBars.Add(new SensorBar(0) { MajorRevisionNumber = 1, MinorRevisionNumber = 2 });
                // Bar 0 reports 1.02, the revision the file names, while bar 1 reports 1.03, so
                // the mismatch comes from bar 1 alone.
                setup.SensorBars.Add(new SensorBar(1) { MajorRevisionNumber = 1, MinorRevisionNumber = 3 });
                TestVersionViewModel test = new TestVersionViewModel(0, TestState.Active);
                test.UpdateSetupConfiguration(setup);
                test.StartTestCommand.Execute(null);
                Assert.Equal(TestStatus.Failed, test.Status);
                Assert.Equal("Slave Version number does not match Rev 1.02", test.Message);
            }
            finally
            {
                // Closed and deleted here so that the next test that sets a controller or writes
                // into Media/7.16 finds nothing left over.
                TelreroUSB.Instance.CloseDevice();
                Directory.Delete(versionFolder, true);
            }
        }
    }
}
