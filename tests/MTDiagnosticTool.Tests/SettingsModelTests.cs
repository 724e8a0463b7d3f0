using MTDiagnosticTool;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class SettingsModelTests
    {
        /// <summary>
        /// Save and load of the touch regions: a mask percentage goes to the device as two bytes
        /// and comes back as the same percentage.
        /// </summary>
        [Fact]
        public void RegionMaskSurvivesTheDeviceBytes()
        {
            SettingsModel settings = new SettingsModel();
            settings.RegionEnabled[0] = true;
            settings.RegionEnabled[2] = true;
            settings.RegionMask1[0] = 25.0;

            byte lo = Utility.ScreenMaskToDataLo(settings.RegionMask1[0]);
            byte hi = Utility.ScreenMaskToDataHi(settings.RegionMask1[0]);

            Assert.Equal(0x05, settings.RegionMaskEnabledToData());
            Assert.Equal(25.0, Utility.DataToScreenMask(lo, hi), 1);
            Assert.Equal(100.0, Utility.DataToScreenMask(0xFF, 0xFF));
        }

        /// <summary>
        /// Restoring the defaults keeps a pipe change pending, and a save works on a clone that
        /// later edits do not reach.
        /// </summary>
        [Fact]
        public void DefaultsKeepPendingPipeChangeAndClonesStayApart()
        {
            SettingsModel current = new SettingsModel();
            SettingsModel defaults = new SettingsModel();
            Assert.False(current.CompareUsbPipesDirty(defaults));

            current.MouseEnablePipe = !defaults.MouseEnablePipe;
            Assert.True(current.CompareUsbPipesDirty(defaults));

            SettingsModel clone = current.Clone();
            current.RegionMask2[1] = 40.0;
            current.TouchConfidence = 9;
            Assert.Equal(0.0, clone.RegionMask2[1]);
            Assert.NotEqual(current.TouchConfidence, clone.TouchConfidence);
        }
    }
}
