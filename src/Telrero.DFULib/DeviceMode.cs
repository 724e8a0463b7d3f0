namespace Telrero.DFULib;

/// <summary>
/// How the connected device was found; zero means none.
/// </summary>
public enum DeviceMode : byte
{ // mode of the device
    NotFound = 0,
    Normal,
    Dfu,
    Unnamed_Dfu,
    Unnamed_Old_Dfu
};
