/*
 * Shared enumerations for calibration progress, drawing, LED and screen orientation, mouse
 * handling, operating and configuration view modes, test state and status, text box input kinds,
 * update triggers, visibility usage and water rejection. Most are byte-backed. CalibrationState,
 * TestState, TextBoxTypes, UpdateTrigger and DeviceSetting use int.
 */
using System;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Running, Ready and Done are separate bits (1, 2, 4), so they combine; Running | Ready is 3.
    /// Idle is 0 and means no bit is set, so HasFlag(Idle) is true for every value.
    /// </summary>
    [Flags]
    public enum CalibrationState : int
    {
        Idle = 0,
        Running = 1 << 0,
        Ready = 1 << 1,
        Done = 1 << 2
    }

    public enum DrawColorMode : byte
    {
        Black = 0,
        Color = 1
    }

    public enum DrawMode : byte
    {
        Absolute = 0,
        Windowed = 1,
        Shape = 2
    }

    public enum LEDOrientation : byte
    {
        Clockwise = 0,
        CounterClockwise = 1
    }

    public enum MouseMode : byte
    {
        Disabled = 0,
        Normal = 1,
        ClickTouchDown = 2,
        ClickTouchUp = 3
    }

    public enum OperatingMode : byte
    {
        /// <summary>
        /// PlaceHolder is the zero value, which an unset or default OperatingMode holds.
        /// </summary>
        PlaceHolder = 0,
        Diagnostic = 1,
        Configuration = 2,
        Test = 3,
        Upgrade = 4
    }

    public enum ScreenOrientation : byte
    {
        Landscape = 0,
        Portrait = 1,
        LandscapeFlipped = 2,
        PortraitFlipped = 3
    }

    public enum TestState : int
    {
        Inactive = 0,
        Active = 1,
        Hidden = 2,
    }

    public enum TestStatus : byte
    {
        Idle = 0,
        Running = 1,
        Passed = 2,
        Failed = 3
    }

    public enum TextBoxTypes : int
    {
        Standard = 0,
        NumericOnly = 1,
        LettersOnly = 2,
        Masked = 3,
    }

    public enum UpdateTrigger : int
    {
        PropertyChanged = 0,
        LostFocus = 1
    }

    public enum VisibilityUsage : byte
    {
        File = 0,
        Group = 1
    }
    public enum WaterRejectMode : byte
    {
        Disabled = 0,
        Auto = 1,
        Enabled = 2
    }

    public enum ConfigurationViewMode : byte
    {
        Beginner = 0,
        Advanced = 1,
        Expert = 2
    }

    /// <summary>
    /// Byte offsets of the device settings in the touch transform feature report; byte 0 holds
    /// the report id.
    /// </summary>
    public enum DeviceSetting : int
    {
        TouchTransformEnableData = 1,
        TouchMacTransformEnableData = 2,
        ScreenRotation = 3
    }
}
