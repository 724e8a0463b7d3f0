using System.Linq;
using MTDiagnosticTool;
using Telrero.DFULib;
using Telrero.DFULib.Tests;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class UpgradeStartTests
    {
        /// <summary>
        /// A device found in DFU mode on entering the upgrade view is upgraded from the opened file
        /// by the view's start, as the master.
        /// </summary>
        [Fact]
        public void StartUpgrade_FromDfuMode_UpgradesTheMaster()
        {
            DfuBench.OnOwnDispatcher(() =>
            {
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\n"))
                {
                    UpgradeViewModel upgrade = new UpgradeViewModel(null, null, null);
                    UpgradeDevice device = TelreroDFU.Instance.Device;
                    TelreroDFU.Instance.OnSelectedUpgradeMode(true);
                    Assert.True(device.DfuMode);
                    Assert.True(device.ExecuteOpenFileCommand(bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray())));

                    upgrade.StartUpgrade();
                    Assert.True(DfuBench.PumpUntil(() => device.StatusString == "Device Successfully Upgraded", 60), device.StatusString);

                    Assert.Equal(-1, device.SlaveId);
                }
            });
        }
    }
}
