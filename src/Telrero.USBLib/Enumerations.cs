/*
 * Defines the enumerations shared across the library: touch and stylus kinds, setup orientation
 * and alignment, LED and sensor status codes, and acknowledgement states. It also holds feature
 * and input report identifiers, header types, power modes, serial and auxiliary-port settings, and
 * sensor bar states. Many are byte-backed with explicit values, so their numbers are fixed codes
 * rather than positions. The report extension classes map the report identifiers to lengths.
 */
using System;
using System.Runtime.Serialization;

namespace Telrero.USBLib
{
    // Touch State Types
    public enum TouchState
    {
        TouchDown,
        TouchUp,
        TouchMove
    };

    // Orientations for setup
    public enum Orientation : byte
    {
        Horizontal = 0,
        Vertical,
        Corner
    };

    public enum Alignment : byte
    {
        Left = 0,
        Top,
        Bottom,
        Right
    };

    [DataContract]
    public enum CameraStatus : byte
    {
        OK = 0,
        UNKNOWN = 255
    };

    public enum LEDVisibilityStatus : byte
    {
        Good,
        Bad,
        Neutral,
        Skipped
    };

    /// <summary>
    /// Shares values 0 to 3 with LEDVisibilityStatus but renames Bad to BadVisibility, and adds two
    /// threshold codes at 4 and 5.
    /// </summary>
    public enum LEDVisibilityStatusEx : byte
    {
        Good,
        BadVisibility,
        Neutral,
        Skipped,
        BadHiThreshold,
        BadLoThreshold
    };

    [DataContract]
    public enum SensorStatus : byte
    {
        OK = 0,
        UNKNOWN = 255
    };

    /// <summary>
    /// Values start at 50 rather than 0, so a zero byte cast to this enum matches no named state;
    /// Timeout uses 255.
    /// </summary>
    public enum AcknowledgeState : byte
    {
        Idle = 50,
        Ok = 51,
        Fail = 52,
        CRCFail = 53,
        Canceled = 54,
        Timeout = 255
    };

    /// <summary>
    /// Every member here has a case in InFeatureReportExtensions.GetLength; a new member needs one
    /// too, or GetLength throws for it.
    /// </summary>
    public enum InFeatureReport : int
    {
        Revision_Number = 2,
        CalibrationData = 3,
        CalibrationDataEx = 4,
        PowerMode = 5,
        ScreenMask = 6,
        TouchModes = 7,
        TouchTransform = 8,
        RegionsMask = 10,
        Water = 11,
        StylusShadows = 12,
        ComPort = 13,
        VirtualButtons = 14,
        USBMirror = 18,
        Input = 32,
        MaxContacts = 36
    };

    /// <summary>
    /// Members are not in numeric order: WriteFlashCalibration, 102, follows ReadFlashCalibration,
    /// 119. Rely on the explicit values, not on position. Each member has a case in
    /// OutFeatureReportExtensions.GetLength.
    /// </summary>
    public enum OutFeatureReport : byte
    {
        Configuration = 1,
        CalibrationData = 3,
        CalibrationDataEx = 4,
        SetPowerMode = 5,
        ScreenMask = 6,
        TouchModes = 7,
        TouchTransform = 8,
        Stylus = 9,
        RegionsMask = 10,
        Water = 11,
        StylusShadows = 12,
        ComPort = 13,
        VirtualButtons = 14,
        USBMirror = 18,
        Output = 32,
        Setup = 85,
        ReadFlashCalibration = 119,
        WriteFlashCalibration = 102,
        ResetCalibration = 136,
        Reset = 137,
        ShapeDetect = 253,
        Serial = 254,
        SubID = 255
    };

    /// <summary>
    /// Int-backed, unlike the feature report enums. Stdrtdata is 0 and AngleData, 9, follows larger
    /// values, so list order carries no meaning here.
    /// </summary>
    public enum InputReport
    {
        SetupData = 11,
        CameraData = 12,
        AngleData = 9,
        RawData = 13,
        TouchData = 15,
        ShapeData = 16,
        CameraStatus = 27,
        SensorRev = 43,
        Stdrtdata = 0
    };

    public enum HeaderType : short
    {
        Size = 6939,
        Status = 7453,
        Setup = 7967,
        Revision = 6682,
        WriteAck = 8481,
        ReadAck = 8224
    };

    /// <summary>
    /// NotAvailable is 0; PowerModeExtensions.GetDescription has no case for it, so it falls to
    /// "Unknown mode".
    /// </summary>
    public enum DevicePowerMode : byte
    {
        NotAvailable = 0,
        Active,
        Idle,
        Sleep
    };

    public enum Parity : byte
    {
        None = 0,
        Odd,
        Even
    };

    public enum AuxPortFunction : byte
    {
        Disabled = 0,
        USBMirror,
        VirtualButtons,
        GPIOButtons,
        Serial,
        RS485,
        RS485Wiegand
    };

    /// <summary>
    /// Values are single bits (1, 2, 4), so they can be combined in one byte with OR.
    /// </summary>
    public enum USBMirrorMask : byte
    {
        Touch = 1,
        Shape = 2,
        Custom = 4
    };

    /// <summary>
    /// Power-of-two values let several capabilities combine in one int with bitwise OR, and
    /// NotSupported, 0, is the empty set; for example, Win7Support | MouseSupport is 3.
    /// </summary>
    [Flags]
    public enum CompilerState
    {
        NotSupported = 0,
        Win7Support = 1,
        MouseSupport = 2,
        ReadoutProtect = 4,
        BackgroundCalibration = 8,
        TsenseEnable = 16,
        WatchdogEnable = 32,
        DebugMode = 64,
        FilterData = 128
    };

    /// <summary>
    /// Implicit values run from 0 to 9 in declaration order, so inserting or reordering members
    /// changes the number each status maps to; SensorBarStatusExtensions has a text for each.
    /// </summary>
    public enum SensorBarStatus : byte
    {
        Unconfigured = 0,
        Configured,
        TanCalculate,
        CalibrationInit,
        CalibrationStart,
        CalibrationPost,
        CalibrationDone,
        NoCommunication,
        DFUMode,
        CalibrationTimeout
    };

    public enum ShapeType
    {
        Undefined = 0,
        Circle,
        Square,
        Triangle
    }

    public enum TouchTransformMode
    {
        Auto = 0,
        Manual = 1
    }

    public enum StylusMode
    {
        Draw = 0,
        Erase = 1
    }

    public enum TouchType
    {
        Stylus = 0,
        Touch = 1
    }

}
