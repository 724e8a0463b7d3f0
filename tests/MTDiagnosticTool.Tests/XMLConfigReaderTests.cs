using System.IO;
using MTDiagnosticTool;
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
                SettingsModel.CurrentProfile = SettingsProfile.WhiteBoard.GetDescription();
                SettingsModel settings = XMLConfigReader.Instance.CreateSettingsFromFile(path);

                Assert.Equal(3, settings.FilterSize);
                Assert.Equal(9, settings.FilterDepth);
                Assert.Equal(20, settings.TouchConfidence);

                File.WriteAllText(badPath, "<Configuration><FilterSize>x</FilterSize></Configuration>");
                Assert.Null(XMLConfigReader.Instance.CreateSettingsFromFile(badPath));
                Assert.Null(XMLConfigReader.Instance.CreateSettingsFromFile(path + ".missing"));
            }
            finally
            {
                SettingsModel.CurrentProfile = oldProfile;
                File.Delete(path);
                File.Delete(badPath);
            }
        }
    }
}
