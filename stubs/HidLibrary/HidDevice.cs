// Stand-in for HidLibrary's HidDevice: a handle on the simulated controller with the members TelreroUSB calls.
using System;

namespace HidLibrary
{
    public delegate void RemovedEventHandler();

    public class HidDevice
    {
        private readonly SimulatedController controller;
        private bool open;
        private bool reading;

        public HidDevice(SimulatedController controller)
        {
            this.controller = controller;
            Attributes = new HidDeviceAttributes(controller.Version);
            Details = new HidDeviceDetails(controller.Product, controller.Serial, controller.Manufacturer, controller.MediaName);
            controller.InputReport += OnInputReport;
            controller.Unplugged += OnUnplugged;
        }

        public event RemovedEventHandler Removed;

        public event EventHandler<ReadReportChangedEventArgs> ReadReportChanged;

        public HidDeviceAttributes Attributes { get; private set; }

        public HidDeviceDetails Details { get; private set; }

        public bool MonitorDeviceEvents { get; set; }

        /// <summary>
        /// Opens the handle and starts reading input reports.
        /// </summary>
        public void OpenDevice()
        {
            open = controller.Present;
            reading = open;
        }

        /// <summary>
        /// Stops reading input reports; the handle stays open.
        /// </summary>
        public void Stop()
        {
            reading = false;
        }

        public void CloseDevice()
        {
            reading = false;
            open = false;
        }

        public bool WriteFeatureData(byte[] data)
        {
            return open && controller.SetFeature(data);
        }

        /// <summary>
        /// Reads in place: data[0] names the report on the way in, and the reply [id, payload...] fills data.
        /// </summary>
        public bool ReadFeatureData(byte[] data)
        {
            return open && controller.GetFeature(data);
        }

        private void OnInputReport(byte[] report)
        {
            if (reading && ReadReportChanged != null)
            {
                ReadReportChanged(this, new ReadReportChangedEventArgs(new HidReport(report.Length, new HidDeviceData(report, HidDeviceData.ReadStatus.Success))));
            }
        }

        private void OnUnplugged()
        {
            reading = false;
            open = false;
            if (MonitorDeviceEvents && Removed != null)
            {
                Removed();
            }
        }
    }

    public class HidDeviceAttributes
    {
        public HidDeviceAttributes(int version)
        {
            Version = version;
        }

        /// <summary>
        /// bcdDevice: major in the high byte, minor in the low byte.
        /// </summary>
        public int Version { get; private set; }
    }

    public class HidDeviceDetails
    {
        public HidDeviceDetails(string product, string serial, string manufacturer, string mediaName)
        {
            Product = product;
            Serial = serial;
            Manufacturer = manufacturer;
            MediaName = mediaName;
        }

        public string Product { get; private set; }

        public string Serial { get; private set; }

        public string Manufacturer { get; private set; }

        public string MediaName { get; private set; }
    }
}
