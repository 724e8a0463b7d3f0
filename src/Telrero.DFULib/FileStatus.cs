/*
 * Upgrade file states, each turned into a message string by the UpgradeFile.Status setter.
 */
namespace Telrero.DFULib;

public enum FileStatus : byte
{
    Empty = 0,
    FileError,
    /// <summary>
    /// UpgradeFile.Opened treats this value and every later one as opened, so order matters.
    /// </summary>
    DeviceError,
    Opened,
    Different,
    Older,
    Correct,
    CorrectSlave
}
