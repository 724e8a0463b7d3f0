namespace Telrero.DFULib;

/// <summary>
/// Report lengths, including the report id byte, of the DFU feature reports.
/// </summary>
public static class InFeatureReportExtensionsDfu
{
    public static int GetLength(this InFeatureReportDfu report)
    {
        switch (report)
        {
            case InFeatureReportDfu.Revision_Number:
                return 9;
            default:
                return 64;
        }
    }
}
