/*
 * Opens the controller through the TelreroUSB singleton and prints its identity strings. It then
 * asks for the setup and waits up to five seconds for SensorStatusChanged before printing the
 * layout and each sensor bar. Next it reads the touch-modes feature report and writes the same
 * bytes back, then closes the device. With a file argument, Upgrade reopens the device, hands it
 * to TelreroDFU, opens the file, starts the upgrade and pumps this thread's dispatcher until the
 * upgrade ends. The exit code is 0 on success and 1 on each failure path.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Telrero.DFULib;
using Telrero.USBLib;

namespace UsbLibExample
{
    /// <summary>
    /// Opens the controller (the simulated one of stubs/HidLibrary here), prints its identity, requests the setup and
    /// prints the sensor-bar layout, then reads one configuration report and writes it back. Given a .dfu file, it then
    /// upgrades the controller's firmware from it through Telrero.DFULib (on the DFU stand-ins of stubs/native here).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            TelreroUSB usb = TelreroUSB.Instance;
            if (!usb.OpenDevice())
            {
                Console.WriteLine("No controller found.");
                return 1;
            }
            Console.WriteLine("Product:      {0}", usb.ProductString);
            Console.WriteLine("Manufacturer: {0}", usb.ManufacturerString);
            Console.WriteLine("Serial:       {0}", usb.SerialNumberString);
            Console.WriteLine("Media:        {0}", usb.MediaName);
            Console.WriteLine("Firmware:     {0}", usb.RevisionNumber);

            // The handler is attached before RequestSetup so a status change raised during or
            // right after the call still sets the event; a manual-reset event stays set, so later
            // changes do no harm.
            var statusReceived = new ManualResetEvent(false);
            usb.SensorStatusChanged += (sender, e) => statusReceived.Set();
            usb.RequestSetup();
            if (!statusReceived.WaitOne(5000))
            {
                Console.WriteLine("No setup received.");
                return 1;
            }
            Configuration configuration = usb.DeviceConfiguration;
            Console.WriteLine("Layout:       {0} row(s), {1} sensor bar(s), {2} camera(s) per bar, {3} active, power {4}",
                configuration.Rows, configuration.Columns, configuration.CamerasPerSensorBar, configuration.ActiveCameras, configuration.PowerMode.GetDescription());
            foreach (SensorBar sensorBar in configuration.SensorBars)
            {
                // The Count check keeps a bar with no cameras from indexing an empty list; such a
                // bar prints 0 LEDs.
                Console.WriteLine("  Sensor bar {0}: revision {1}, {2}, {3} camera(s) of {4} LEDs", sensorBar.Id, sensorBar.RevisionNumber,
                    ((SensorBarStatus)sensorBar.Status).GetShortDescription(), sensorBar.Cameras.Count, sensorBar.Cameras.Count > 0 ? sensorBar.Cameras[0].TotalLeds : 0);
            }

            // The buffer is sized for this report and its first byte carries the report id;
            // ReadFeatureReportEx fills it in place, and it is printed and written back even when
            // the read failed.
            byte[] report = new byte[InFeatureReport.TouchModes.GetLength()];
            report[0] = (byte)InFeatureReport.TouchModes;
            bool read = usb.ReadFeatureReportEx(report);
            Console.WriteLine("Read report {0}:  {1} {2}", report[0], read ? "ok" : "failed", BitConverter.ToString(report));
            Console.WriteLine("Write it back: {0}", usb.WriteFeatureReport(report) ? "ok" : "failed");

            usb.CloseDevice();
            // The USB device is closed first; Upgrade opens it again only when a file name is
            // given.
            return args.Length > 0 ? Upgrade(args[0]) : 0;
        }

        /// <summary>
        /// Detaches the controller into its firmware loader, then erases, downloads, verifies and returns, as the
        /// upgrade engine's timer drives it on this thread's dispatcher.
        /// </summary>
        private static int Upgrade(string fileName)
        {
            TelreroUSB.Instance.OpenDevice();
            UpgradeDevice device = TelreroDFU.Instance.Device;
            TelreroDFU.Instance.DeviceConnected();
            Console.WriteLine("Upgrade of:   {0} ({1}), firmware{2}", device.DeviceName, device.DeviceModeString, device.VersionNumberAppString);
            bool opened = device.ExecuteOpenFileCommand(fileName);
            Console.WriteLine("File:         {0}: {1}, firmware{2}", fileName, device.FileStatusString, device.FileVersionString);
            if (!opened || !device.CanExecuteStartUpgradeCommand())
            {
                return 1;
            }

            // Holds the last printed status so repeated events with the same string print only
            // once.
            string shown = null;
            device.UpgradeStatusChanged += (sender, e) =>
            {
                if (e.Device.StatusString != shown)
                {
                    shown = e.Device.StatusString;
                    Console.WriteLine("  {0}", shown);
                }
            };
            device.ExecuteStartUpgradeCommand(-1);
            DateTime deadline = DateTime.Now.AddMinutes(2);
            var frame = new DispatcherFrame();
            var check = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // Every 100 ms the tick decides whether PushFrame's nested loop goes on: it ends on
            // abort, on the success string, or at the deadline, so a stalled upgrade returns after
            // about two minutes.
            check.Tick += (sender, e) => frame.Continue = !device.UpgradeAborted && device.StatusString != "Device Successfully Upgraded" && DateTime.Now < deadline;
            check.Start();
            Dispatcher.PushFrame(frame);
            check.Stop();

            // A run that only timed out is not aborted, so it still depends on FindDeviceDfu to
            // decide the result.
            if (device.UpgradeAborted || !device.FindDeviceDfu())
            {
                return 1;
            }
            Console.WriteLine("Firmware now:{0}", device.VersionNumberAppString);
            return 0;
        }
    }
}
