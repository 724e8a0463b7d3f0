using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Telrero.DFULib;

/// <summary>
/// The hid.dll calls of the upgrade engine.
/// </summary>
public class Hid
{
    [DllImport("hid.dll", SetLastError = true)]
    public static extern void HidD_GetHidGuid(ref Guid HidGuid);

    [DllImport("hid.dll", SetLastError = true)]
    public static extern bool HidD_GetFeature(SafeFileHandle HidDeviceObject, byte[] lpReportBuffer, int ReportBufferLength);
}
