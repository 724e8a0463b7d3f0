/*
 * Byte-sized states of a batch upgrade; Defective, being zero, is the default value.
 */
namespace Telrero.DFULib;

public enum BatchUpgradeStatus : byte
{
    Defective = 0,
    Idle = 1,
    Upgrading = 2,
    Done = 3,
    Aborted = 4
}
