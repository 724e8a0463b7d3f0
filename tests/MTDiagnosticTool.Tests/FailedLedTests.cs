using MTDiagnosticTool;
using Telrero.USBLib;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class FailedLedTests
    {
        /// <summary>
        /// LED visibility test: a failed LED is reported by how far it lies outside its band; a
        /// good one as OK, an LED without bounds or not visible as NV.
        /// </summary>
        [Fact]
        public void FailedLedShowsItsDistanceOutsideTheBand()
        {
            FailedLEDS entry = new FailedLEDS();

            entry.Update(new Led(1, 130, true, LEDVisibilityStatus.Bad) { Min = 50, Max = 100 });
            Assert.Equal("30%", entry.Message);
            Assert.Equal(LEDVisibilityStatusEx.BadHiThreshold, entry.Status);
            Assert.True(entry.Failed);

            entry.Update(new Led(2, 40, true, LEDVisibilityStatus.Bad) { Min = 50, Max = 100 });
            Assert.Equal("-20%", entry.Message);
            Assert.Equal(LEDVisibilityStatusEx.BadLoThreshold, entry.Status);

            entry.Update(new Led(3, 40, false, LEDVisibilityStatus.Bad) { Min = 50, Max = 100 });
            Assert.Equal("NV", entry.Message);

            entry.Update(new Led(4, 70, true, LEDVisibilityStatus.Good) { Min = 50, Max = 100 });
            Assert.Equal("OK", entry.Message);
            Assert.False(entry.Failed);
        }
    }
}
