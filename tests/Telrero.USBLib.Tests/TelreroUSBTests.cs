/*
 * Exercises the TelreroUSB singleton against a SimulatedController. The tests cover opening and
 * closing, removal, feature reports on both sides of firmware 7, worker-run commands, setup, input
 * reports and logging. Every test shares TelreroUSB.Instance, so the constructor installs a fresh
 * controller and clears the configuration, and Dispose turns logging off and closes the device;
 * each test therefore opens from a clean state. Input reports are injected through the controller
 * as 64-byte buffers whose leading bytes the test chooses. Events are recorded into lists or
 * signalled through wait handles and checked in order afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidLibrary;
using Telrero.USBLib;
using Xunit;

namespace Telrero.USBLib.Tests
{
    /// <summary>
    /// TelreroUSB.Instance as the program uses it, on the simulated controller of stubs/HidLibrary.
    /// The touch and shape events build Touch, which needs PresentationCore (absent under Mono), so they are not run here.
    /// </summary>
    public class TelreroUSBTests : IDisposable
    {
        private readonly TelreroUSB usb = TelreroUSB.Instance;
        private readonly SimulatedController controller = new SimulatedController();

        public TelreroUSBTests()
        {
            HidDevices.Controller = controller;
            // Clearing the configuration stops a setup built by an earlier test from carrying over
            // into the next.
            usb.DeviceConfiguration = null;
        }

        public void Dispose()
        {
            usb.LogOn = false;
            usb.CloseDevice();
        }

        /// <summary>
        /// Pads the given leading bytes with zeros to the full 64-byte report;
        /// ShortInputReport_IsDropped shows a 63-byte report being ignored.
        /// </summary>
        private void Send(params byte[] start)
        {
            byte[] report = new byte[64];
            start.CopyTo(report, 0);
            controller.SendInputReport(report);
        }

        [Fact]
        public void OpenDevice_ShowsIdentity_AndCloseDeviceStopsReports()
        {
            // The trailing spaces are trimmed, so MediaName reads "Frame 42".
            controller.MediaName = "Frame 42  ";
            Assert.True(usb.OpenDevice());

            Assert.True(usb.IsConnected);
            Assert.Equal("7.16", usb.RevisionNumber);
            Assert.Equal(controller.Product, usb.ProductString);
            Assert.Equal(controller.Serial, usb.SerialNumberString);
            Assert.Equal(controller.Manufacturer, usb.ManufacturerString);
            Assert.Equal("Frame 42", usb.MediaName);

            var sizes = new List<PhysicalSizeChangedEventArgs>();
            usb.PhysicalSizeChanged += (s, e) => sizes.Add(e);
            usb.CloseDevice();
            // A size report (0x0320 by 0x0258, little-endian 800x600). After CloseDevice it raises
            // nothing, and the identity strings fall back to "Not Connected".
            Send(0x0B, 0x1B, 0x1B, 0x20, 0x03, 0x58, 0x02);
            Assert.False(usb.IsConnected);
            Assert.Empty(sizes);
            Assert.Equal("Not Connected", usb.ProductString);
        }

        [Fact]
        public void RemovedController_RaisesDeviceRemoved_AndRequestsFail()
        {
            Assert.True(usb.OpenDevice());
            int removed = 0, busy = 0;
            usb.DeviceRemoved += (s, e) => removed++;
            usb.RunWorkerCompleted += (s, e) => busy++;

            // Removal must raise DeviceRemoved once and leave the instance disconnected. After
            // that, OpenDevice and feature reads and writes fail, and RequestSetup starts no
            // worker, so RunWorkerCompleted never fires.
            controller.Remove();

            Assert.Equal(1, removed);
            Assert.False(usb.IsConnected);
            Assert.False(usb.OpenDevice());
            Assert.False(usb.WriteFeatureReport(new byte[] { 7, 1, 0 }));
            Assert.False(usb.ReadFeatureReportEx(new byte[] { 7, 0, 0 }));
            usb.RequestSetup();
            Assert.Equal(0, busy);
        }

        [Fact]
        public void FeatureReports_UseThe0x20Exchange_FromFirmware7()
        {
            Assert.True(usb.OpenDevice());
            var acks = new List<string>();
            usb.WriteAcknowledge += (s, e) => acks.Add("W" + e.Id + e.State);
            usb.ReadAcknowledge += (s, e) => acks.Add("R" + e.Id + e.State);
            // Fifteen bytes, 7 through 21, where byte 0 is the report id 7.
            byte[] written = Enumerable.Range(7, 15).Select(i => (byte)i).ToArray();

            // Sent as [0x20, 7, 8 .. 20]: the last byte is dropped, and a plain read of report 7 shows what was stored.
            Assert.True(usb.WriteFeatureReport(written));
            byte[] plain = new byte[15];
            plain[0] = 7;
            Assert.True(usb.ReadFeatureReport(plain));
            // The plain read returns 7 through 20 followed by a zero, because the 0x20 exchange
            // shifted the payload by one byte and lost the last one.
            Assert.Equal(written.Take(14).Concat(new byte[1]), plain);

            byte[] read = new byte[15];
            read[0] = 7;
            // ReadFeatureReportEx reads through the same exchange and returns the fourteen stored
            // bytes. Each exchange raises one acknowledge with id 7 and state Ok.
            Assert.True(usb.ReadFeatureReportEx(read));
            Assert.Equal(written.Take(14), read.Take(14));
            Assert.Equal(new[] { "W7Ok", "R7Ok" }, acks);

            // SetPowerMode writes its bytes as they are.
            Assert.True(usb.SetPowerMode(new byte[] { 5, 2, 3 }));
            byte[] power = { 5, 0, 0 };
            Assert.True(usb.ReadFeatureReport(power));
            Assert.Equal(new byte[] { 5, 2, 3 }, power);
        }

        [Fact]
        public void FeatureReports_ArePlain_BelowFirmware7()
        {
            // 0x0612 puts the firmware below 7, where writes and reads pass straight through, so
            // the four bytes come back unchanged.
            controller.Version = 0x0612;
            Assert.True(usb.OpenDevice());
            byte[] written = { 7, 1, 2, 3 };

            Assert.True(usb.WriteFeatureReport(written));
            byte[] read = { 7, 0, 0, 0 };
            Assert.True(usb.ReadFeatureReportEx(read));

            Assert.Equal(written, read);
        }

        [Fact]
        public void Commands_RunOnTheWorker_BusyThenIdle()
        {
            Assert.True(usb.OpenDevice());
            var busy = new List<bool>();
            var acks = new List<int>();
            var idle = new AutoResetEvent(false);
            // Each command raises RunWorkerCompleted twice, busy then idle. The idle signal lets
            // the test wait before issuing the next command, so commands never overlap.
            usb.RunWorkerCompleted += (s, e) => { busy.Add(e.Busy); if (!e.Busy) idle.Set(); };
            usb.WriteAcknowledge += (s, e) => acks.Add(e.Id);

            usb.RequestCalibration();
            Assert.True(idle.WaitOne(5000));
            usb.RequestReboot();
            Assert.True(idle.WaitOne(5000));
            usb.SaveSettings(new byte[] { 0x66, 0 });
            Assert.True(idle.WaitOne(5000));

            Assert.Equal(new[] { true, false, true, false, true, false }, busy);
            // The acknowledge ids show calibration as 0x88 and reboot as 0x89. SaveSettings writes
            // its own first byte, 0x66.
            Assert.Equal(new[] { 0x88, 0x89, 0x66 }, acks);
        }

        [Fact]
        public void RequestSetup_BuildsTheConfiguration_FromSetupRevisionAndStatus()
        {
            // Three columns give three sensor bars, which the test expects to have two cameras
            // each, six in all. SensorBarMinor 7 shows up as revision "1.07".
            controller.Columns = 3;
            controller.SensorBarMinor = 7;
            Assert.True(usb.OpenDevice());
            var events = new List<string>();
            var status = new ManualResetEvent(false);
            usb.SetupChanged += (s, e) => events.Add("setup");
            usb.RevisionNumberChanged += (s, e) => events.Add("revision");
            usb.CalibrationStatusChanged += (s, e) => { events.Add("calibrating " + e.Status); status.Set(); };
            usb.SensorStatusChanged += (s, e) => events.Add("status");

            usb.RequestSetup();

            // The calibration status event is the last of the four checked, so once it is seen,
            // setup, revision and sensor status have been raised.
            Assert.True(status.WaitOne(5000));
            Assert.Equal(new[] { "setup", "revision", "status", "calibrating False" }, events.Take(4));
            Configuration configuration = usb.DeviceConfiguration;
            Assert.Equal(3, configuration.SensorBars.Count);
            Assert.Equal(6, configuration.ActiveCameras);
            Camera camera = configuration.SensorBars[2].Cameras[1];
            // Bar index 2, camera index 1 is the sixth camera, whose Id is 5 (2*2+1).
            Assert.Equal(5, camera.Id);
            // Expected LED count: 80 + 180 + 8 = 268.
            Assert.Equal(1 * 40 * 2 + 3 * 60 + 4 * 2, camera.TotalLeds);
            Assert.Equal("1.07", configuration.SensorBars[2].RevisionNumber);
            Assert.Equal(SensorBarStatus.CalibrationDone, (SensorBarStatus)configuration.SensorBars[2].Status);
            Assert.Equal(DevicePowerMode.Active, configuration.PowerMode);
        }

        [Fact]
        public void InputReports_RaiseTheirEvents()
        {
            Assert.True(usb.OpenDevice());
            var events = new List<string>();
            usb.PhysicalSizeChanged += (s, e) => events.Add("size " + e.Width + "x" + e.Height);
            usb.ReadAcknowledge += (s, e) => events.Add("read " + e.Id + " " + e.State);
            usb.WriteAcknowledge += (s, e) => events.Add("write " + e.Id + " " + e.State);
            usb.CalibrationStatusChanged += (s, e) => events.Add("calibrating " + e.Status);
            usb.SetupChanged += (s, e) => events.Add("setup");
            Camera camera = null;
            usb.CameraSetupChanged += (s, e) => camera = e.Camera;

            // In each report the second and third bytes repeat the same code. 0x1B carries width
            // 0x0320 and height 0x0258, little-endian, 800x600.
            Send(0x0B, 0x1B, 0x1B, 0x20, 0x03, 0x58, 0x02);
            // The last byte is the id echoed in the event, 11 here and 9 below. The test expects
            // the states to come out as Ok and Fail respectively.
            Send(0x0B, 0x20, 0x20, 51, 11);
            Send(0x0B, 0x21, 0x21, 52, 9);
            Send(0x0B, 0x1D, 0x1D, 6, 4);
            Send(0x0B, 0x1A, 0x1A, 1, 2);
            // One row, one bar with one camera: 1*1*2 vertical + 1*2 horizontal + 0 corner = 4 LEDs.
            Send(0x0B, 0x1F, 0x1F, 1, 1, 1, 2, 1, 0, 1);
            Send(0x0C, 0x1F, 0x1F, 0, 0, 2, 0x80, 7, 0x00, 8);
            // The camera setup arrives in two reports. The first does not raise
            // CameraSetupChanged, and the second completes the camera with its four LEDs.
            Assert.Null(camera);
            Send(0x0C, 0x1F, 0x1F, 0, 0, 0, 0x80, 5, 0x7F, 0xFF);

            Assert.Equal(new[] { "size 800x600", "read 11 Ok", "write 9 Fail", "calibrating True", "setup" }, events);
            Assert.Equal(4, camera.Leds.Count);
            Assert.True(camera.Leds[0].Visibility);
            // The second camera report carries 0x7F, 0xFF, which the test expects as LED 1's
            // value, 0x7FFF.
            Assert.Equal(0x7FFF, camera.Leds[1].Value);
            Assert.False(camera.Leds[3].Visibility);
        }

        [Fact]
        public void ShortInputReport_IsDropped()
        {
            Assert.True(usb.OpenDevice());
            int sizes = 0;
            usb.PhysicalSizeChanged += (s, e) => sizes++;

            // 7 + 56 = 63 bytes, one short of the 64 that Send builds, so the report is discarded
            // and no size event follows.
            controller.SendInputReport(new byte[] { 0x0B, 0x1B, 0x1B, 0x20, 0x03, 0x58, 0x02 }.Concat(new byte[56]).ToArray());

            Assert.Equal(0, sizes);
        }

        [Fact]
        public void LogOn_WritesAngleAndRawLogs_UntilTurnedOff()
        {
            // Logs go to a Logs folder beside the TelreroUSB assembly, which is created here in
            // case it does not exist.
            string logs = Path.Combine(Path.GetDirectoryName(typeof(TelreroUSB).Assembly.Location), "Logs");
            Directory.CreateDirectory(logs);
            Assert.True(usb.OpenDevice());

            usb.LogOn = true;
            // 0xFF, 0xFE is read as a signed 16-bit value, -2, and logged as "-0002".
            Send(0x09, 0xFF, 0xFE);
            // 0, 0, 1, 0 gives 256 in the raw log, padded to ten digits.
            Send(0x0D, 0, 0, 1, 0);
            usb.LogOn = false;
            // Sent after LogOn is cleared, so it must not replace the -0002 checked below.
            Send(0x09, 0, 3);

            string[] angle = File.ReadAllText(Path.Combine(logs, "log_angle.txt")).Split(',');
            // The angle log splits into 32 comma-separated fields.
            Assert.Equal(32, angle.Length);
            Assert.Equal("-0002", angle[1]);
            Assert.Equal("0000000256", File.ReadAllText(Path.Combine(logs, "log_raw.txt")).Split(',')[1]);
            Assert.True(File.Exists(Path.Combine(logs, "log_position.txt")));
        }
    }
}
