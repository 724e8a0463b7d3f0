// Stand-in for HidLibrary's HidReport, HidDeviceData and ReadReportChangedEventArgs.
using System;

namespace HidLibrary
{
    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success = 0
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; private set; }

        public ReadStatus Status { get; private set; }
    }

    /// <summary>
    /// A report split into its id (the first byte) and Data, the bytes after it.
    /// </summary>
    public class HidReport
    {
        public HidReport(int reportSize, HidDeviceData deviceData)
        {
            byte[] bytes = deviceData.Data ?? new byte[0];
            Data = new byte[Math.Max(reportSize - 1, 0)];
            if (bytes.Length > 0)
            {
                ReportId = bytes[0];
                Array.Copy(bytes, 1, Data, 0, Math.Min(Data.Length, bytes.Length - 1));
            }
        }

        public byte ReportId { get; private set; }

        public byte[] Data { get; private set; }
    }

    public class ReadReportChangedEventArgs : EventArgs
    {
        public ReadReportChangedEventArgs(HidReport report)
        {
            HidReport = report;
        }

        public HidReport HidReport { get; private set; }
    }
}
