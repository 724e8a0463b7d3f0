namespace Telrero.DFULib;

/// <summary>
/// Feature report IDs for DFU requests.
/// </summary>
public enum InFeatureReportDfu
{	// Used with IOCTL_HID_GET_FEATURE

    Revision_Number = 0x02 // Response to request for revision number
}
