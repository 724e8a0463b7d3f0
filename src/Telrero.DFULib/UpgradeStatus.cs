/*
 * Byte-sized upgrade steps; Idle, being zero, is the default value.
 */
namespace Telrero.DFULib;

public enum UpgradeStatus : byte
{
    Idle = 0,
    Detach,
    Erase,
    Download,
    Upload,
    Verify,
    Failed
}
