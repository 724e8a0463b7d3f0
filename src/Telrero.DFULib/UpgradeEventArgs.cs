using System;

namespace Telrero.DFULib;

/// <summary>
/// Raised when the status text of an upgrade changes; carries the device being upgraded.
/// </summary>
public class UpgradeStatusChangedEventArgs : EventArgs
{
    public UpgradeStatusChangedEventArgs(UpgradeDevice device)
    {
        Device = device;
    }

    public UpgradeDevice Device { get; }
}

/// <summary>
/// Raised when the mode, progress or state of the device changes.
/// </summary>
public class DeviceStatusChangedEventArgs : EventArgs
{
}

/// <summary>
/// Raised when the enabled state of the upgrade buttons changes.
/// </summary>
public class ButtonsStatusChangedEventArgs : EventArgs
{
}

/// <summary>
/// Raised when the upgraded device arrives or leaves.
/// </summary>
public class UpgradeDeviceChangedEventArgs : EventArgs
{
}
