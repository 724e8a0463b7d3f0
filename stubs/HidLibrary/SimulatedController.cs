// Stand-in for the touch controller behind HidLibrary: a plain simulated device answering the feature and input
// reports TelreroUSB exchanges with it. Tests and the example configure it through HidDevices.Controller.
using System;
using System.Collections.Generic;

namespace HidLibrary
{
    public class SimulatedController
    {
        private const int ReportSize = 64;
        private const byte ExchangeId = 0x20;
        private const byte DetachId = 0x44;
        private const byte SetupId = 0x55;
        private const byte SetupDataId = 0x0B;

        private readonly Dictionary<byte, byte[]> features = new Dictionary<byte, byte[]>();
        private byte? selected;

        public int VendorId { get; set; } = 0x2453;
        public int ProductId { get; set; } = 0x0100;
        public int Usage { get; set; } = 0x01;
        public int UsagePage { get; set; } = 0x8C;

        /// <summary>
        /// bcdDevice, read as decimal bytes: 0x0710 is firmware 7.16.
        /// </summary>
        public int Version { get; set; } = 0x0710;
        public string Product { get; set; } = "Simulated Touch Controller";
        public string Serial { get; set; } = "SIM000001";
        public string Manufacturer { get; set; } = "Simulated";
        public string MediaName { get; set; } = "Simulated frame";

        // The sensor-bar layout reported for RequestSetup; every camera is present.
        public int Rows { get; set; } = 1;
        public int Columns { get; set; } = 2;
        public int CamerasPerSensorBar { get; set; } = 2;
        public int HorizontalLeds { get; set; } = 60;
        public int VerticalLeds { get; set; } = 40;
        public int CornerLeds { get; set; } = 4;
        public byte SensorBarMajor { get; set; } = 1;
        public byte SensorBarMinor { get; set; } = 2;
        public byte SensorBarStatus { get; set; } = 6;
        public byte PowerMode { get; set; } = 1;

        public bool Present { get; private set; } = true;

        internal event Action<byte[]> InputReport;

        internal event Action Unplugged;

        /// <summary>
        /// Sends an input report as given: report[0] is the id, the rest its data.
        /// </summary>
        public void SendInputReport(byte[] report)
        {
            if (Present && InputReport != null)
            {
                InputReport(report);
            }
        }

        /// <summary>
        /// Unplugs the controller: open handles raise Removed and it is no longer enumerated.
        /// </summary>
        public void Remove()
        {
            Present = false;
            if (Unplugged != null)
            {
                Unplugged();
            }
        }

        internal bool SetFeature(byte[] data)
        {
            if (!Present || data == null || data.Length == 0)
            {
                return false;
            }
            byte id = data[0];
            if (id == DetachId)
            {
                // HID detach: the controller leaves to re-enumerate in its firmware loader.
                Remove();
                return true;
            }
            if (id == ExchangeId && data.Length > 2 && data[1] == 0xFF)
            {
                // [0x20, 0xFF, id, sub]: selects the report the next GET_FEATURE 0x20 returns.
                selected = data[2];
                SendAcknowledge(0x2020, data[2]);
                return true;
            }
            if (id == ExchangeId && data.Length > 1)
            {
                // [0x20, id, payload...]: stores report id.
                id = data[1];
                features[id] = Slice(data, 1, data.Length - 1);
            }
            else
            {
                features[id] = Slice(data, 0, data.Length);
            }
            SendAcknowledge(0x2121, id);
            if (id == SetupId)
            {
                SendSetup();
            }
            return true;
        }

        internal bool GetFeature(byte[] data)
        {
            if (!Present || data == null || data.Length == 0)
            {
                return false;
            }
            byte[] reply;
            if (data[0] == ExchangeId)
            {
                if (selected == null)
                {
                    return false;
                }
                byte[] report = Feature(selected.Value);
                reply = new byte[report.Length + 1];
                reply[0] = ExchangeId;
                report.CopyTo(reply, 1);
            }
            else
            {
                reply = Feature(data[0]);
            }
            Array.Clear(data, 0, data.Length);
            Array.Copy(reply, data, Math.Min(reply.Length, data.Length));
            return true;
        }

        /// <summary>
        /// A report never written reads back as its id followed by zeros.
        /// </summary>
        private byte[] Feature(byte id)
        {
            byte[] report;
            return features.TryGetValue(id, out report) ? report : new byte[] { id };
        }

        private void SendAcknowledge(int header, byte id)
        {
            SendSetupData(header, 51, id);
        }

        /// <summary>
        /// The answer to RequestSetup: the Setup, Revision and Status SetupData reports of the layout.
        /// </summary>
        private void SendSetup()
        {
            int bars = Columns;
            byte[] setup = new byte[6 + bars * CamerasPerSensorBar];
            setup[0] = (byte)Rows;
            setup[1] = (byte)Columns;
            setup[2] = (byte)CamerasPerSensorBar;
            setup[3] = (byte)HorizontalLeds;
            setup[4] = (byte)VerticalLeds;
            setup[5] = (byte)CornerLeds;
            for (int i = 6; i < setup.Length; i++)
            {
                setup[i] = 1;
            }
            SendSetupData(0x1F1F, setup);

            byte[] revision = new byte[bars * 2];
            byte[] status = new byte[17];
            for (int bar = 0; bar < bars; bar++)
            {
                revision[bar * 2] = SensorBarMajor;
                revision[bar * 2 + 1] = SensorBarMinor;
                status[bar] = SensorBarStatus;
            }
            status[16] = PowerMode;
            SendSetupData(0x1A1A, revision);
            SendSetupData(0x1D1D, status);
        }

        private void SendSetupData(int header, params byte[] body)
        {
            byte[] report = new byte[ReportSize];
            report[0] = SetupDataId;
            report[1] = (byte)(header >> 8);
            report[2] = (byte)header;
            Array.Copy(body, 0, report, 3, Math.Min(body.Length, ReportSize - 3));
            SendInputReport(report);
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            byte[] slice = new byte[length];
            Array.Copy(data, start, slice, 0, length);
            return slice;
        }
    }
}
