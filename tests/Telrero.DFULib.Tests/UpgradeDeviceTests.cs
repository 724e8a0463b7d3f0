/*
 * Drives UpgradeDevice and TelreroDFU against a DfuBench, whose settings text (name, dfu, app,
 * slaves, error, flaw) configures the simulated DFU device for one using block. Tests open .dfu or
 * .zedfu files written by the bench and check the file status and versions derived from them. They
 * also find the device in normal or DFU mode and run single and batch upgrades. Upgrade tests run
 * inside DfuBench.OnOwnDispatcher and wait with PumpUntil, because the upgrade advances on the
 * dispatcher's timer. They follow progress through UpgradeStatusChanged and check the end state
 * through StatusString and UpgradeAborted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace Telrero.DFULib.Tests
{
    /// <summary>
    /// UpgradeDevice and TelreroDFU as the program joins them, on the native DFU stand-ins and the
    /// simulated controller.
    /// </summary>
    public class UpgradeDeviceTests
    {
        /// <summary>
        /// 3000 bytes where byte i is i*7 truncated to 8 bits, so the data is not uniform and a
        /// shifted or shortened read-back differs from it.
        /// </summary>
        private static readonly byte[] Firmware = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Builds a device on DeviceManagementDfu and fails the test at once if the simulated DFU
        /// device is not found, so later asserts start from a found device.
        /// </summary>
        private static UpgradeDevice Found(DfuBench bench)
        {
            var device = new UpgradeDevice(new DeviceManagementDfu());
            Assert.True(device.FindDevice());
            return device;
        }

        [Fact]
        public void OpenFile_ChecksTargetNameAndVersionAgainstTheDevice()
        {
            using (var bench = new DfuBench("name=TOUCH\ndfu=2.0\napp=7.16\n"))
            {
                UpgradeDevice device = Found(bench);

                // The version is the high byte of bcdDevice times 100 plus the low byte: 0x0712
                // gives 7*100+18 = 718, newer than the device's app=7.16, hence Correct.
                Assert.True(device.ExecuteOpenFileCommand(bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware)));
                Assert.Equal(FileStatus.Correct, device.FileStatus);
                Assert.Equal("TOUCH", device.TargetName);
                Assert.Equal(718u, device.FileVersion);
                Assert.True(device.CorrectUpgradeFile);

                // Same version, but the target name is the device name with -SLAVE appended, which
                // gives CorrectSlave.
                device.ExecuteOpenFileCommand(bench.WriteDfu("s.dfu", "TOUCH-SLAVE", 0x0712, Firmware));
                Assert.Equal(FileStatus.CorrectSlave, device.FileStatus);
                Assert.True(device.SlaveFile);

                // 0x0705 gives 705, below the device's 716, so the file is Older.
                device.ExecuteOpenFileCommand(bench.WriteDfu("old.dfu", "TOUCH", 0x0705, Firmware));
                Assert.Equal(FileStatus.Older, device.FileStatus);

                // A target name matching neither the device nor its slave gives Different, and an
                // upgrade can then not be started.
                device.ExecuteOpenFileCommand(bench.WriteDfu("o.dfu", "OTHER", 0x0712, Firmware));
                Assert.Equal(FileStatus.Different, device.FileStatus);
                Assert.False(device.CanExecuteStartUpgradeCommand());

                // A file that does not exist fails the open and sets FileError.
                Assert.False(device.ExecuteOpenFileCommand(Path.Combine(bench.Dir, "missing.dfu")));
                Assert.Equal(FileStatus.FileError, device.FileStatus);

                string broken = bench.WriteDfu("b.dfu", "TOUCH", 0x0712, Firmware);
                byte[] bytes = File.ReadAllBytes(broken);
                // The bench writes an 11-byte prefix, a 274-byte target prefix and an 8-byte
                // element header, so the data starts at offset 293 and offset 300 lies inside the
                // firmware. Flipping one bit there keeps the layout but breaks the suffix CRC, and
                // the open must then fail with FileError.
                bytes[300] ^= 1;
                File.WriteAllBytes(broken, bytes);
                Assert.False(device.ExecuteOpenFileCommand(broken));
                Assert.Equal(FileStatus.FileError, device.FileStatus);
            }
        }

        [Fact]
        public void FindDevice_InNormalModeThroughTheController_AndInDfuModeOnArrival_AndGivesUpOnADeviceStuckInError()
        {
            using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\nslaves=2\n"))
            {
                // Uses the program's singleton device, which TelreroDFU fills in from connection
                // events instead of a direct FindDevice call.
                UpgradeDevice device = TelreroDFU.Instance.Device;
                // The controller reports bcdDevice 0x0712, so in normal mode the app version read
                // through it is 718.
                bench.Plug("TOUCH", 0x0712);
                TelreroDFU.Instance.DeviceConnected();
                Assert.Equal(DeviceMode.Normal, device.DeviceMode);
                Assert.Equal("TOUCH", device.DeviceName);
                Assert.Equal(718u, device.VersionNumberApp);

                // Removing the controller and then announcing the DFU interface path mimics the
                // device coming back in DFU mode. The versions now come from the DFU settings:
                // app=7.10 and dfu=2.10 give 710 and 210, and slaves=2 gives slave ids 0 and 1.
                HidLibrary.HidDevices.Controller.Remove();
                Arrive(DfuBench.DfuPath);
                Assert.True(device.DfuMode);
                Assert.Equal("TOUCH", device.DeviceName);
                Assert.Equal(710u, device.VersionNumberApp);
                Assert.Equal(210u, device.VersionNumberDfu);
                Assert.True(device.DfuRev21);
                Assert.Equal(new List<int> { 0, 1 }, device.SlaveList);
            }
            using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\nerror=1\n"))
            {
                var device = new UpgradeDevice(new DeviceManagementDfu());
                // error=1 keeps the simulated device in an error state. FindDevice runs on a task
                // with a 10-second wait, so a scan that never returns fails the test instead of
                // hanging it; the scan must give up with false.
                Task<bool> scan = Task.Run(() => device.FindDevice());
                Assert.True(scan.Wait(TimeSpan.FromSeconds(10)));
                Assert.False(scan.Result);
            }
        }

        /// <summary>
        /// Passes TelreroDFU's window procedure the message Windows sends when a device interface
        /// arrives, built in unmanaged memory.
        /// </summary>
        private static void Arrive(string path)
        {
            // WM_DEVICECHANGE / DBT_DEVICEARRIVAL with a DEV_BROADCAST_DEVICEINTERFACE.
            IntPtr name = Marshal.StringToHGlobalAuto(path);
            // The first 28 bytes are the DEV_BROADCAST_DEVICEINTERFACE header: size, device type,
            // reserved word and the 16-byte class GUID. The name follows, with its terminator, in
            // the system's default character size.
            IntPtr broadcast = Marshal.AllocHGlobal(28 + (path.Length + 1) * Marshal.SystemDefaultCharSize);
            try
            {
                Marshal.WriteInt32(broadcast, 0, 28 + path.Length);
                // Device type 5 marks the broadcast as a device interface, whose name the handler
                // reads.
                Marshal.WriteInt32(broadcast, 4, 5);
                byte[] chars = new byte[(path.Length + 1) * Marshal.SystemDefaultCharSize];
                // Copies the marshalled string, terminator included, into the name field after the
                // header.
                Marshal.Copy(name, chars, 0, chars.Length);
                Marshal.Copy(chars, 0, broadcast + 28, chars.Length);
                bool handled = false;
                // 0x0219 is WM_DEVICECHANGE and 0x8000 is DBT_DEVICEARRIVAL, with the broadcast
                // passed as lParam.
                TelreroDFU.Instance.WndProc(IntPtr.Zero, 0x0219, new IntPtr(0x8000), broadcast, ref handled);
            }
            finally
            {
                // Freed in finally so neither allocation leaks if WndProc throws.
                Marshal.FreeHGlobal(broadcast);
                Marshal.FreeHGlobal(name);
            }
        }

        [Fact]
        public void Upgrade_FromNormalMode_DetachesErasesDownloadsVerifiesAndReturns()
        {
            DfuBench.OnOwnDispatcher(() =>
            {
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\n"))
                {
                    // The controller starts in normal mode at 0x0710 (710), so the 718 file is an
                    // upgrade and the flow starts with a detach.
                    bench.Plug("TOUCH", 0x0710);
                    UpgradeDevice device = Found(bench);
                    Assert.True(device.NormalMode);
                    Assert.True(device.ExecuteOpenFileCommand(bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware)));
                    var seen = new List<(UpgradeStatus, byte)>();
                    device.UpgradeStatusChanged += (s, e) => seen.Add((e.Device.UpgradeStatus, e.Device.ProgressPercent));

                    Assert.True(device.CanExecuteStartUpgradeCommand());
                    // -1 selects the master, matching the SlaveId of -1 that the batch list uses
                    // for it.
                    device.ExecuteStartUpgradeCommand(-1);
                    // The status string is the failure message, so a timeout shows where the
                    // upgrade stopped.
                    Assert.True(DfuBench.PumpUntil(() => device.StatusString == "Device Successfully Upgraded", 60), device.StatusString);

                    // After the upgrade the normal-mode controller is gone, which shows the detach
                    // took effect.
                    Assert.False(HidLibrary.HidDevices.Controller.Present);
                    Assert.Equal(UpgradeStatus.Idle, device.UpgradeStatus);
                    foreach (UpgradeStatus step in new[] { UpgradeStatus.Detach, UpgradeStatus.Erase, UpgradeStatus.Download, UpgradeStatus.Upload, UpgradeStatus.Verify })
                    {
                        Assert.Contains(seen, x => x.Item1 == step);
                    }
                    // Progress is sampled at each status change, and a Download report at exactly
                    // 50 percent must be among the samples.
                    Assert.Contains(seen, x => x.Item1 == UpgradeStatus.Download && x.Item2 == 50);
                    // Finding the device again in DFU mode reads the new app version, 718, back
                    // from the simulated device.
                    Assert.True(device.FindDeviceDfu());
                    Assert.Equal(718u, device.VersionNumberApp);
                }
            });
        }

        [Fact]
        public void BatchUpgrade_UpgradesTheMasterAndEachSlaveFromAZedfu()
        {
            DfuBench.OnOwnDispatcher(() =>
            {
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\nslaves=2\n"))
                {
                    UpgradeDevice device = Found(bench);
                    // Master and slave images come from one zip. The slave image uses the reversed
                    // firmware and bcdDevice 0x0303, read as 303.
                    string batch = bench.WriteZedfu("b.zedfu",
                        bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware),
                        bench.WriteDfu("s.dfu", "TOUCH-SLAVE", 0x0303, Firmware.Reverse().ToArray()));

                    Assert.True(device.ExecuteOpenFileCommand(batch));
                    Assert.True(device.BatchEnabled);
                    Assert.Equal(718, device.BatchMasterFileVersion);
                    Assert.Equal(303, device.BatchSlaveFileVersion);
                    device.ExecuteStartBatchUpgradeCommand();
                    // The wait needs both the batch status and the final status string. It allows
                    // 90 seconds because three devices are upgraded.
                    Assert.True(DfuBench.PumpUntil(() => device.BatchStatus == BatchUpgradeStatus.Done && device.StatusString == "Device Successfully Upgraded", 90), device.StatusString);

                    Assert.Equal(BatchUpgradeStatus.Done, device.BatchStatus);
                    Assert.Equal(100, device.BatchProgressPercent);
                    // The batch list holds the master as -1, then slaves 0 and 1 from slaves=2,
                    // and each must end Done.
                    Assert.Equal(new[] { -1, 0, 1 }, device.BatchUpgradeDevices.Select(x => x.SlaveId));
                    Assert.All(device.BatchUpgradeDevices, x => Assert.Equal(BatchUpgradeStatus.Done, x.Status));
                    Assert.True(device.FindDeviceDfu());
                    Assert.Equal(718u, device.VersionNumberApp);
                }
            });
        }

        [Fact]
        public void Images_NoneKeptWhenTheFileLostItsImage_AndVerifyFailsOnAShorterReadBack()
        {
            const uint upload = 2; // OPERATION_UPLOAD
            DfuBench.OnOwnDispatcher(() =>
            {
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\n"))
                {
                    UpgradeDevice device = Found(bench);
                    string path = bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware);
                    Assert.True(device.ExecuteOpenFileCommand(path));
                    // The file is replaced by one whose only image is for alternate 1.
                    bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware, 1);
                    // The upgrade uses the file as it now is on disk. With no image for alternate
                    // 0, the erase fails with a file error and File.Image stays 0.
                    device.ExecuteStartUpgradeCommand(-1);
                    Assert.True(DfuBench.PumpUntil(() => device.UpgradeAborted, 30), device.StatusString);
                    Assert.Equal("Failed to start erase operation - file error", device.StatusString);
                    Assert.Equal(0u, device.File.Image);

                    Assert.True(device.ExecuteOpenFileCommand(bench.WriteDfu("m2.dfu", "TOUCH", 0x0712, Firmware)));
                    // The read-back is the same firmware two bytes shorter (2998 bytes), prepared
                    // the same way, so VerifyImages compares images of unequal length and must
                    // fail.
                    var readBack = new UpgradeFile(bench.WriteDfu("r.dfu", "TOUCH", 0x0712, Firmware.Take(Firmware.Length - 2).ToArray()));
                    Assert.True(device.File.PrepareImageForOperation(upload));
                    Assert.True(readBack.PrepareImageForOperation(upload));
                    Assert.False(device.File.VerifyImages(readBack.Image));
                }
            });
        }

        [Fact]
        public void Upgrade_FailsOnVerifyMismatch_AndWhenTheDeviceIsLost()
        {
            DfuBench.OnOwnDispatcher(() =>
            {
                // flaw=1 makes the simulated device's read-back differ from what was written. The
                // upgrade must catch this at verify, report "Verify failed" and return to Idle.
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\nflaw=1\n"))
                {
                    UpgradeDevice device = Found(bench);
                    device.ExecuteOpenFileCommand(bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware));
                    device.ExecuteStartUpgradeCommand(-1);
                    Assert.True(DfuBench.PumpUntil(() => device.UpgradeAborted, 30), device.StatusString);
                    Assert.Equal("Verify failed", device.StatusString);
                    Assert.Equal(UpgradeStatus.Idle, device.UpgradeStatus);
                }
                using (var bench = new DfuBench("name=TOUCH\ndfu=2.10\napp=7.10\n"))
                {
                    UpgradeDevice device = Found(bench);
                    device.ExecuteOpenFileCommand(bench.WriteDfu("m.dfu", "TOUCH", 0x0712, Firmware));
                    // Deleting the settings file as Download begins makes the simulated device
                    // disappear mid-transfer. The upgrade must abort, name the DOWNLOAD operation
                    // and return to Idle.
                    device.UpgradeStatusChanged += (s, e) =>
                    {
                        if (e.Device.UpgradeStatus == UpgradeStatus.Download)
                        {
                            File.Delete(bench.DeviceFile);
                        }
                    };
                    device.ExecuteStartUpgradeCommand(-1);
                    Assert.True(DfuBench.PumpUntil(() => device.UpgradeAborted, 30), device.StatusString);
                    Assert.Equal(" Error : Upgrade failed in operation DOWNLOAD", device.StatusString);
                    Assert.Equal(UpgradeStatus.Idle, device.UpgradeStatus);
                }
            });
        }
    }
}
