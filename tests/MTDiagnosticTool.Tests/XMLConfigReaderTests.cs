/*
 * Reads small XML files through XMLConfigReader.Instance and checks the settings and layouts it
 * builds. Settings files go through CreateSettingsFromFile, and the static
 * SettingsModel.CurrentProfile chooses which profile applies. Layouts go through CreateConfig,
 * which finds its file by the media name of the open device and fills the reader's
 * SetupConfiguration. Each test restores in finally the static state it changes: the profile, the
 * culture, the setup and the device.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using HidLibrary;
using MTDiagnosticTool;
using Telrero.USBLib;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class XMLConfigReaderTests
    {
        /// <summary>
        /// A media configuration file is read into SettingsModel, and the selected profile
        /// overrides only the values it names.
        /// </summary>
        [Fact]
        public void SettingsFileIsReadAndTheProfileOverridesItsValues()
        {
            string path = Path.GetTempFileName();
            string badPath = Path.GetTempFileName();
            File.WriteAllText(path,
                "<Configuration><FilterSize>3</FilterSize><FilterDepth>4</FilterDepth><TouchConfidence>20</TouchConfidence>" +
                "<Profiles><Profile Name=\"WhiteBoard\"><FilterDepth>9</FilterDepth></Profile>" +
                "<Profile Name=\"Default\"><FilterDepth>5</FilterDepth></Profile></Profiles></Configuration>");
            string oldProfile = SettingsModel.CurrentProfile;
            try
            {
                // The profile is chosen by the enum value's description, which here matches
                // Name="WhiteBoard" in the file.
                SettingsModel.CurrentProfile = SettingsProfile.WhiteBoard.GetDescription();
                SettingsModel settings = XMLConfigReader.Instance.CreateSettingsFromFile(path);

                // Traced: FilterSize 3 and TouchConfidence 20 come from the base values, since no
                // profile names them. FilterDepth is 4 at the base, 5 in Default and 9 in
                // WhiteBoard, and the selected WhiteBoard gives 9.
                Assert.Equal(3, settings.FilterSize);
                Assert.Equal(9, settings.FilterDepth);
                Assert.Equal(20, settings.TouchConfidence);

                // A value that is not a number makes the whole read give null, not settings with
                // that field left at its default.
                File.WriteAllText(badPath, "<Configuration><FilterSize>x</FilterSize></Configuration>");
                Assert.Null(XMLConfigReader.Instance.CreateSettingsFromFile(badPath));
                // A missing file gives null as well, not an exception.
                Assert.Null(XMLConfigReader.Instance.CreateSettingsFromFile(path + ".missing"));
            }
            finally
            {
                SettingsModel.CurrentProfile = oldProfile;
                File.Delete(path);
                File.Delete(badPath);
            }
        }

        /// <summary>
        /// On a locale with a decimal comma the slave version reads as written, and a comment
        /// among the profiles does not keep the selected profile from applying.
        /// </summary>
        [Fact]
        public void SettingsFileReadsTheSameOnACommaLocaleAndPastComments()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path,
                "<Configuration><FilterDepth>4</FilterDepth><Slaves VersionNumber=\"1.02\" />" +
                "<Profiles><!-- boards --><Profile Name=\"WhiteBoard\"><FilterDepth>9</FilterDepth></Profile></Profiles></Configuration>");
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            string oldProfile = SettingsModel.CurrentProfile;
            try
            {
                // In de-DE the comma is the decimal separator and the dot groups thousands, so a
                // culture-dependent parse of "1.02" would give 102; the assert needs 1.02.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                SettingsModel.CurrentProfile = SettingsProfile.WhiteBoard.GetDescription();
                SettingsModel settings = XMLConfigReader.Instance.CreateSettingsFromFile(path);

                Assert.Equal(1.02, settings.SlaveVersionNumber);
                // 9 rather than the base 4 shows that the WhiteBoard profile was found behind the
                // comment node.
                Assert.Equal(9, settings.FilterDepth);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
                SettingsModel.CurrentProfile = oldProfile;
                File.Delete(path);
            }
        }

        /// <summary>
        /// The device's layout file (Media/7.16/Frame44.xml) is read past its comments; one with a
        /// malformed attribute gives no layout and leaves none of its bars in the setup.
        /// </summary>
        [Fact]
        public void LayoutFileIsReadPastCommentsAndNotKeptInPartWhenMalformed()
        {
            string versionFolder = Path.Combine(Path.GetDirectoryName(typeof(XMLConfigReader).Assembly.Location), "Media", "7.16");
            string layout = Path.Combine(versionFolder, "Frame44.xml");
            Directory.CreateDirectory(versionFolder);
            // CreateConfig finds its layout by the media name the device reports, here Frame44, in
            // the 7.16 folder.
            HidDevices.Controller = new SimulatedController { MediaName = "Frame44" };
            Assert.True(TelreroUSB.Instance.OpenDevice());
            Configuration oldSetup = XMLConfigReader.Instance.SetupConfiguration;
            try
            {
                File.WriteAllText(layout,
                    "<Configuration Type=\"Frame44\"><!-- top --><SensorBar Id=\"0\"><Camera Id=\"0\"><!-- left -->" +
                    "<Led Id=\"0\" Value=\"100\" Visible=\"True\" /><Led Id=\"1\" Value=\"90\" Visible=\"False\" /></Camera></SensorBar></Configuration>");
                // A fresh setup, so that no bars from earlier reads are counted.
                XMLConfigReader.Instance.SetupConfiguration = new Configuration();
                Configuration setup = XMLConfigReader.Instance.CreateConfig();

                Camera camera = setup.GetCameraById(0);
                // Both LEDs count, including the one marked Visible="False", and the comment nodes
                // add none.
                Assert.Equal(2, camera.TotalLeds);
                Assert.Equal(new[] { 0, 1 }, camera.Leds.Keys.ToArray());
                // The returned setup and the reader's SetupConfiguration hold the same bar object.
                Assert.Same(setup.SensorBars.Single(), XMLConfigReader.Instance.SetupConfiguration.SensorBars.Single());

                // "9O" ends in a letter, so this Value attribute does not parse as a number.
                File.WriteAllText(layout,
                    "<Configuration Type=\"Frame44\"><SensorBar Id=\"0\"><Camera Id=\"0\">" +
                    "<Led Id=\"0\" Value=\"100\" Visible=\"True\" /><Led Id=\"1\" Value=\"9O\" Visible=\"True\" /></Camera></SensorBar></Configuration>");
                XMLConfigReader.Instance.SetupConfiguration = new Configuration();

                Assert.Null(XMLConfigReader.Instance.CreateConfig());
                // The bar begun before the bad LED is not kept, so SetupConfiguration stays empty
                // rather than holding part of a layout.
                Assert.Empty(XMLConfigReader.Instance.SetupConfiguration.SensorBars);
            }
            finally
            {
                XMLConfigReader.Instance.SetupConfiguration = oldSetup;
                TelreroUSB.Instance.CloseDevice();
                Directory.Delete(versionFolder, true);
            }
        }
    }
}
