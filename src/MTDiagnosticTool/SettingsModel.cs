/*
 * Holds the controller settings, mostly as plain fields behind properties that raise
 * PropertyChanged, so anything bound to an instance sees each change. A few values are derived
 * here. The six USB pipe flags latch UsbPipesDirty. The nine calibration matrix values give the
 * percent margin points through TouchTransform. The LED thresholds and caps give each LED reading
 * its band and status. The four region flags pack into one byte. Clone and CompareUsbPipesDirty
 * let a caller edit a detached copy, then tell whether putting it in place still needs a pipe
 * write. GetPowerMode is the one member here that reads from the device, through the TelreroUSB
 * instance.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using MTDiagnosticTool.Helpers;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// The controller's settings as the program edits them: read from the device blocks, from a
    /// configuration file (XMLConfigReader) or set by the views, and written back to the device.
    /// A new instance holds the defaults the view models start from.
    /// </summary>
    public class SettingsModel : INotifyPropertyChanged
    {
        #region Data
        /// <summary>
        /// The calibration targets sit this fraction in from each screen edge. With 0.15 they are
        /// at 15% and 85% of the width and height (see UpdateTransformScreen).
        /// </summary>
        private const float SCREEN_CALIBRATION_MARGIN = 0.15f;
        /// <summary>
        /// These four scale factors appear only through the Multipliers properties; nothing in this
        /// class multiplies by them.
        /// </summary>
        private const int DEADBAND_MULTIPLIER = 10;
        private const float TRANSFORM_MATRIX_MULTIPLIER = 100000f;
        private const float GAIN_MULTIPLIER = 100f;
        private const float OFFSET_MULTIPLIER = 10000f;

        /// <summary>
        /// Chooses how GetLedStatus and SetLedBand form an LED's band. True uses the saved Min and
        /// Max; false uses the saved value times LedThresholdMin and LedThresholdMax.
        /// </summary>
        private bool useLEDRangeValues;
        /// <summary>
        /// When this is Group, GetLedStatus decides from the LED's own flags and does not need a
        /// setup camera.
        /// </summary>
        private VisibilityUsage visibilityUsage;
        private LEDOrientation lEDOrientation;
        private double versionNumber;
        private double slaveVersionNumber;
        private CompilerState compilerOptions;
        private int compilerErrorRegister;
        /// <summary>
        /// Factors applied to a saved LED value. Defaults 1.2 and 0.8 turn a saved 1000 into a band
        /// from 800 to 1200.
        /// </summary>
        private double ledThresholdMax = 1.2;
        private double ledThresholdMin = 0.8;
        /// <summary>
        /// Absolute limits on a reading. GetLedStatus applies them only in threshold mode, and
        /// SetLedBand does not use them at all.
        /// </summary>
        private int ledThresholdMaxCap;
        private int ledThresholdMinCap;
        private int testTimeout = 30;
        private int usbBootDelay;
        private int newTouchDelay;
        private int separationThreshold = 5;
        private int maximumShadow = 20;
        private int minimumShadow = 2;
        private int filterSize = 10;
        private int filterDepth = 20;
        private int calibrationPeriod;
        private int recoverySpeed;
        private bool touchRejectEnable;
        private bool touchRejectMaxAreaFullScreen;
        private int touchRejectMinArea;
        private int touchRejectMaxArea = 10500;
        private int aMBrightness;
        private int aMFrameTime;
        private int iMBrightness;
        private int iMFrameTime;
        private int iMIdleTime;
        private byte touchConfidence;
        private double topMask;
        private double bottomMask;
        private double leftMask;
        private double rightMask;
        private MouseMode mouseMode;
        /// <summary>
        /// By default the Windows and Telrero touch pipes and their data are on, and the mouse pipe
        /// and its data are off.
        /// </summary>
        private bool touchWindowsEnableData = true;
        private bool touchWindowsEnablePipe = true;
        private bool touchTelreroEnableData = true;
        private bool touchTelreroEnablePipe = true;
        private bool mouseEnableData;
        private bool mouseEnablePipe;
        private bool mouseRightClickEnable;
        private double mouseRightClickSensitivity = 2.0;
        private int mouseDeadBand = 10;
        private bool mouseMoveTrackMode;
        private byte hoverThreshold;
        private bool selectedTouchTransformMode;
        private bool touchMacTransformEnable;
        private ScreenOrientation screenRotation;
        /// <summary>
        /// The nine matrix fields start as the identity matrix: ones on the diagonal, zeros
        /// elsewhere.
        /// </summary>
        private float m11 = 1f;
        private float m12;
        private float m13;
        private float m21;
        private float m22 = 1f;
        private float m23;
        private float m31;
        private float m32;
        private float m33 = 1f;
        /// <summary>
        /// Gains of 1 and offsets of 0 start touch positions unscaled and unshifted.
        /// </summary>
        private double touchPositionGainX = 1;
        private double touchPositionGainY = 1;
        private double touchPositionOffsetX;
        private double touchPositionOffsetY;
        private bool stylusEnabled;
        private bool eraserEnabled;
        private int stylusMinArea;
        private int stylusMaxArea = 40;
        private int eraserMinArea = 200;
        private int eraserMaxArea = 500;
        private int stylusShadowMinArea;
        private int stylusShadowMaxArea;
        private int eraserShadowMinArea;
        private int eraserShadowMaxArea;
        private int stylusPalmRejectionRadius;
        private byte stylusUpThreshold;
        private uint iRFrequency;
        private WaterRejectMode waterRejectMode;
        private int waterRejectAmount;
        private int waterShadowMinArea;
        private int waterShadowMaxArea;
        private int screenWidth;
        private int screenHeight;
        private AuxPortFunction comPortFunction;
        private uint comPortParameters;
        private AuxPortFunction auxPortFunction;
        private uint auxPortParameters;
        /// <summary>
        /// Set by the pipe setters whenever a flag actually changes. It is cleared only by
        /// assigning UsbPipesDirty directly.
        /// </summary>
        private bool usbPipesDirty;

        /// <summary>
        /// Each array has exactly four slots, one per region, and code here indexes them 0 to 3
        /// without checks.
        /// </summary>
        private bool[] regionEnabled = new bool[4];
        private double[] regionMask1 = new double[4];
        private double[] regionMask2 = new double[4];
        private double[] regionMask3 = new double[4];
        private double[] regionMask4 = new double[4];
        #endregion

        /// <summary>
        /// Clone leaves the copy with no subscribers, so listeners of this instance hear nothing
        /// from the copy.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Name of the settings profile last applied; shared by every instance.
        /// </summary>
        public static string CurrentProfile { get; set; }

        #region Multipliers
        /// <summary>
        /// Each returns its constant, the same for every instance, so the value can be read through
        /// an instance like any other setting.
        /// </summary>
        public double ScreenCalibrationMargin
        {
            get { return SCREEN_CALIBRATION_MARGIN; }
        }

        public int DeadbandMultiplier
        {
            get { return DEADBAND_MULTIPLIER; }
        }

        public float TransformMatrixMultiplier
        {
            get { return TRANSFORM_MATRIX_MULTIPLIER; }
        }

        public float GainMultiplier
        {
            get { return GAIN_MULTIPLIER; }
        }

        public float OffsetMultiplier
        {
            get { return OFFSET_MULTIPLIER; }
        }
        #endregion

        #region Properties
        /// <summary>
        /// This and the other plain setters store the value without a range check and raise
        /// PropertyChanged even when the value is the same.
        /// </summary>
        public bool UseLEDRangeValues
        {
            get { return useLEDRangeValues; }
            set { useLEDRangeValues = value; OnPropertyChanged("UseLEDRangeValues"); }
        }

        public VisibilityUsage VisibilityUsage
        {
            get { return visibilityUsage; }
            set { visibilityUsage = value; OnPropertyChanged("VisibilityUsage"); }
        }

        public LEDOrientation LEDOrientation
        {
            get { return lEDOrientation; }
            set { lEDOrientation = value; OnPropertyChanged("LEDOrientation"); }
        }

        public double VersionNumber
        {
            get { return versionNumber; }
            set { versionNumber = value; OnPropertyChanged("VersionNumber"); }
        }

        public double SlaveVersionNumber
        {
            get { return slaveVersionNumber; }
            set { slaveVersionNumber = value; OnPropertyChanged("SlaveVersionNumber"); }
        }

        public CompilerState CompilerOptions
        {
            get { return compilerOptions; }
            set { compilerOptions = value; OnPropertyChanged("CompilerOptions"); }
        }

        public int CompilerErrorRegister
        {
            get { return compilerErrorRegister; }
            set { compilerErrorRegister = value; OnPropertyChanged("CompilerErrorRegister"); }
        }

        public double LedThresholdMax
        {
            get { return ledThresholdMax; }
            set { ledThresholdMax = value; OnPropertyChanged("LedThresholdMax"); }
        }

        public double LedThresholdMin
        {
            get { return ledThresholdMin; }
            set { ledThresholdMin = value; OnPropertyChanged("LedThresholdMin"); }
        }

        public int LedThresholdMaxCap
        {
            get { return ledThresholdMaxCap; }
            set { ledThresholdMaxCap = value; OnPropertyChanged("LedThresholdMaxCap"); }
        }

        public int LedThresholdMinCap
        {
            get { return ledThresholdMinCap; }
            set { ledThresholdMinCap = value; OnPropertyChanged("LedThresholdMinCap"); }
        }

        public int TestTimeout
        {
            get { return testTimeout; }
            set { testTimeout = value; OnPropertyChanged("TestTimeout"); }
        }

        public int UsbBootDelay
        {
            get { return usbBootDelay; }
            set { usbBootDelay = value; OnPropertyChanged("UsbBootDelay"); }
        }

        public int NewTouchDelay
        {
            get { return newTouchDelay; }
            set { newTouchDelay = value; OnPropertyChanged("NewTouchDelay"); }
        }

        public int SeparationThreshold
        {
            get { return separationThreshold; }
            set { separationThreshold = value; OnPropertyChanged("SeparationThreshold"); }
        }

        public int MaximumShadow
        {
            get { return maximumShadow; }
            set { maximumShadow = value; OnPropertyChanged("MaximumShadow"); }
        }

        public int MinimumShadow
        {
            get { return minimumShadow; }
            set { minimumShadow = value; OnPropertyChanged("MinimumShadow"); }
        }

        public int FilterSize
        {
            get { return filterSize; }
            set { filterSize = value; OnPropertyChanged("FilterSize"); }
        }

        public int FilterDepth
        {
            get { return filterDepth; }
            set { filterDepth = value; OnPropertyChanged("FilterDepth"); }
        }

        public int CalibrationPeriod
        {
            get { return calibrationPeriod; }
            set { calibrationPeriod = value; OnPropertyChanged("CalibrationPeriod"); }
        }

        public int RecoverySpeed
        {
            get { return recoverySpeed; }
            set { recoverySpeed = value; OnPropertyChanged("RecoverySpeed"); }
        }

        public bool TouchRejectEnable
        {
            get { return touchRejectEnable; }
            set { touchRejectEnable = value; OnPropertyChanged("TouchRejectEnable"); }
        }

        public bool TouchRejectMaxAreaFullScreen
        {
            get { return touchRejectMaxAreaFullScreen; }
            set { touchRejectMaxAreaFullScreen = value; OnPropertyChanged("TouchRejectMaxAreaFullScreen"); }
        }

        public int TouchRejectMinArea
        {
            get { return touchRejectMinArea; }
            set { touchRejectMinArea = value; OnPropertyChanged("TouchRejectMinArea"); }
        }

        public int TouchRejectMaxArea
        {
            get { return touchRejectMaxArea; }
            set { touchRejectMaxArea = value; OnPropertyChanged("TouchRejectMaxArea"); }
        }

        public int AMBrightness
        {
            get { return aMBrightness; }
            set { aMBrightness = value; OnPropertyChanged("AMBrightness"); }
        }

        public int AMFrameTime
        {
            get { return aMFrameTime; }
            set { aMFrameTime = value; OnPropertyChanged("AMFrameTime"); }
        }

        public int IMBrightness
        {
            get { return iMBrightness; }
            set { iMBrightness = value; OnPropertyChanged("IMBrightness"); }
        }

        public int IMFrameTime
        {
            get { return iMFrameTime; }
            set { iMFrameTime = value; OnPropertyChanged("IMFrameTime"); }
        }

        public int IMIdleTime
        {
            get { return iMIdleTime; }
            set { iMIdleTime = value; OnPropertyChanged("IMIdleTime"); }
        }

        /// <summary>
        /// Stored as a byte, so it only holds 0 to 255.
        /// </summary>
        public byte TouchConfidence
        {
            get { return touchConfidence; }
            set { touchConfidence = value; OnPropertyChanged("TouchConfidence"); }
        }

        public double TopMask
        {
            get { return topMask; }
            set { topMask = value; OnPropertyChanged("TopMask"); }
        }

        public double BottomMask
        {
            get { return bottomMask; }
            set { bottomMask = value; OnPropertyChanged("BottomMask"); }
        }

        public double LeftMask
        {
            get { return leftMask; }
            set { leftMask = value; OnPropertyChanged("LeftMask"); }
        }

        public double RightMask
        {
            get { return rightMask; }
            set { rightMask = value; OnPropertyChanged("RightMask"); }
        }

        public MouseMode MouseMode
        {
            get { return mouseMode; }
            set { mouseMode = value; OnPropertyChanged("MouseMode"); }
        }

        /// <summary>
        /// A change of any of the six pipe flags marks the pipes dirty, so the next save asks to
        /// reboot the device with them, whichever view made the change.
        /// </summary>
        public bool TouchWindowsEnableData
        {
            get { return touchWindowsEnableData; }
            // The compound assignment reads and writes UsbPipesDirty on every set, so it raises
            // that notification even for an unchanged value. It only ORs in true, for example when
            // the flag goes from true to false, and never clears the latch.
            set { UsbPipesDirty |= touchWindowsEnableData != value; touchWindowsEnableData = value; OnPropertyChanged("TouchWindowsEnableData"); }
        }

        public bool TouchWindowsEnablePipe
        {
            get { return touchWindowsEnablePipe; }
            set { UsbPipesDirty |= touchWindowsEnablePipe != value; touchWindowsEnablePipe = value; OnPropertyChanged("TouchWindowsEnablePipe"); }
        }

        public bool TouchTelreroEnableData
        {
            get { return touchTelreroEnableData; }
            set { UsbPipesDirty |= touchTelreroEnableData != value; touchTelreroEnableData = value; OnPropertyChanged("TouchTelreroEnableData"); }
        }

        public bool TouchTelreroEnablePipe
        {
            get { return touchTelreroEnablePipe; }
            set { UsbPipesDirty |= touchTelreroEnablePipe != value; touchTelreroEnablePipe = value; OnPropertyChanged("TouchTelreroEnablePipe"); }
        }

        public bool MouseEnableData
        {
            get { return mouseEnableData; }
            set { UsbPipesDirty |= mouseEnableData != value; mouseEnableData = value; OnPropertyChanged("MouseEnableData"); }
        }

        public bool MouseEnablePipe
        {
            get { return mouseEnablePipe; }
            set { UsbPipesDirty |= mouseEnablePipe != value; mouseEnablePipe = value; OnPropertyChanged("MouseEnablePipe"); }
        }

        public bool MouseRightClickEnable
        {
            get { return mouseRightClickEnable; }
            set { mouseRightClickEnable = value; OnPropertyChanged("MouseRightClickEnable"); }
        }

        public double MouseRightClickSensitivity
        {
            get { return mouseRightClickSensitivity; }
            // Both names are raised because MouseRightClickSensitivityEx is computed from this
            // field.
            set { mouseRightClickSensitivity = value; OnPropertyChanged("MouseRightClickSensitivity"); OnPropertyChanged("MouseRightClickSensitivityEx"); }
        }

        /// <summary>
        /// The device's byte (0-30) for MouseRightClickSensitivity: ten times it, truncated; a
        /// byte above 30 is taken as 30.
        /// </summary>
        public int MouseRightClickSensitivityEx
        {
            // Ten times the value, truncated toward zero. For example, 2.0 gives 20 and 2.57 gives
            // 25.
            get { return (int)(mouseRightClickSensitivity * 10.0); }
            // Goes through the MouseRightClickSensitivity setter, so both notifications fire.
            // Setting 25 gives 2.5, and 45 is cut to 30, giving 3.0.
            set { MouseRightClickSensitivity = Math.Min(value, 30) / 10.0; }
        }

        public int MouseDeadBand
        {
            get { return mouseDeadBand; }
            set { mouseDeadBand = value; OnPropertyChanged("MouseDeadBand"); }
        }

        public bool MouseMoveTrackMode
        {
            get { return mouseMoveTrackMode; }
            set { mouseMoveTrackMode = value; OnPropertyChanged("MouseMoveTrackMode"); }
        }

        /// <summary>
        /// Stored as a byte, so it only holds 0 to 255.
        /// </summary>
        public byte HoverThreshold
        {
            get { return hoverThreshold; }
            set { hoverThreshold = value; OnPropertyChanged("HoverThreshold"); }
        }

        public bool SelectedTouchTransformMode
        {
            get { return selectedTouchTransformMode; }
            set { selectedTouchTransformMode = value; OnPropertyChanged("SelectedTouchTransformMode"); }
        }

        public bool TouchMacTransformEnable
        {
            get { return touchMacTransformEnable; }
            set { touchMacTransformEnable = value; OnPropertyChanged("TouchMacTransformEnable"); }
        }

        public ScreenOrientation ScreenRotation
        {
            get { return screenRotation; }
            set { screenRotation = value; OnPropertyChanged("ScreenRotation"); }
        }

        /// <summary>
        /// M11 to M33 hold tt.Matrix[row, column], with row and column counted from 1 (M23 is
        /// Matrix[1, 2]). Setting one does not refresh the PointCorner values; only
        /// UpdateTransformScreen does.
        /// </summary>
        public float M11
        {
            get { return m11; }
            set { m11 = value; OnPropertyChanged("M11"); }
        }

        public float M12
        {
            get { return m12; }
            set { m12 = value; OnPropertyChanged("M12"); }
        }

        public float M13
        {
            get { return m13; }
            set { m13 = value; OnPropertyChanged("M13"); }
        }

        public float M21
        {
            get { return m21; }
            set { m21 = value; OnPropertyChanged("M21"); }
        }

        public float M22
        {
            get { return m22; }
            set { m22 = value; OnPropertyChanged("M22"); }
        }

        public float M23
        {
            get { return m23; }
            set { m23 = value; OnPropertyChanged("M23"); }
        }

        public float M31
        {
            get { return m31; }
            set { m31 = value; OnPropertyChanged("M31"); }
        }

        public float M32
        {
            get { return m32; }
            set { m32 = value; OnPropertyChanged("M32"); }
        }

        public float M33
        {
            get { return m33; }
            set { m33 = value; OnPropertyChanged("M33"); }
        }

        public double TouchPositionGainX
        {
            get { return touchPositionGainX; }
            set { touchPositionGainX = value; OnPropertyChanged("TouchPositionGainX"); }
        }

        public double TouchPositionGainY
        {
            get { return touchPositionGainY; }
            set { touchPositionGainY = value; OnPropertyChanged("TouchPositionGainY"); }
        }

        public double TouchPositionOffsetX
        {
            get { return touchPositionOffsetX; }
            set { touchPositionOffsetX = value; OnPropertyChanged("TouchPositionOffsetX"); }
        }

        public double TouchPositionOffsetY
        {
            get { return touchPositionOffsetY; }
            set { touchPositionOffsetY = value; OnPropertyChanged("TouchPositionOffsetY"); }
        }

        public bool StylusEnabled
        {
            get { return stylusEnabled; }
            set { stylusEnabled = value; OnPropertyChanged("StylusEnabled"); }
        }

        public bool EraserEnabled
        {
            get { return eraserEnabled; }
            set { eraserEnabled = value; OnPropertyChanged("EraserEnabled"); }
        }

        public int StylusMinArea
        {
            get { return stylusMinArea; }
            set { stylusMinArea = value; OnPropertyChanged("StylusMinArea"); }
        }

        public int StylusMaxArea
        {
            get { return stylusMaxArea; }
            set { stylusMaxArea = value; OnPropertyChanged("StylusMaxArea"); }
        }

        public int EraserMinArea
        {
            get { return eraserMinArea; }
            set { eraserMinArea = value; OnPropertyChanged("EraserMinArea"); }
        }

        public int EraserMaxArea
        {
            get { return eraserMaxArea; }
            set { eraserMaxArea = value; OnPropertyChanged("EraserMaxArea"); }
        }

        public int StylusShadowMinArea
        {
            get { return stylusShadowMinArea; }
            set { stylusShadowMinArea = value; OnPropertyChanged("StylusShadowMinArea"); }
        }

        public int StylusShadowMaxArea
        {
            get { return stylusShadowMaxArea; }
            set { stylusShadowMaxArea = value; OnPropertyChanged("StylusShadowMaxArea"); }
        }

        public int EraserShadowMinArea
        {
            get { return eraserShadowMinArea; }
            set { eraserShadowMinArea = value; OnPropertyChanged("EraserShadowMinArea"); }
        }

        public int EraserShadowMaxArea
        {
            get { return eraserShadowMaxArea; }
            set { eraserShadowMaxArea = value; OnPropertyChanged("EraserShadowMaxArea"); }
        }

        public int StylusPalmRejectionRadius
        {
            get { return stylusPalmRejectionRadius; }
            set { stylusPalmRejectionRadius = value; OnPropertyChanged("StylusPalmRejectionRadius"); }
        }

        /// <summary>
        /// Stored as a byte, so it only holds 0 to 255.
        /// </summary>
        public byte StylusUpThreshold
        {
            get { return stylusUpThreshold; }
            set { stylusUpThreshold = value; OnPropertyChanged("StylusUpThreshold"); }
        }

        public uint IRFrequency
        {
            get { return iRFrequency; }
            set { iRFrequency = value; OnPropertyChanged("IRFrequency"); }
        }

        public WaterRejectMode WaterRejectMode
        {
            get { return waterRejectMode; }
            set { waterRejectMode = value; OnPropertyChanged("WaterRejectMode"); }
        }

        public int WaterRejectAmount
        {
            get { return waterRejectAmount; }
            set { waterRejectAmount = value; OnPropertyChanged("WaterRejectAmount"); }
        }

        public int WaterShadowMinArea
        {
            get { return waterShadowMinArea; }
            set { waterShadowMinArea = value; OnPropertyChanged("WaterShadowMinArea"); }
        }

        public int WaterShadowMaxArea
        {
            get { return waterShadowMaxArea; }
            set { waterShadowMaxArea = value; OnPropertyChanged("WaterShadowMaxArea"); }
        }

        public int ScreenWidth
        {
            get { return screenWidth; }
            set { screenWidth = value; OnPropertyChanged("ScreenWidth"); }
        }

        public int ScreenHeight
        {
            get { return screenHeight; }
            set { screenHeight = value; OnPropertyChanged("ScreenHeight"); }
        }

        public AuxPortFunction ComPortFunction
        {
            get { return comPortFunction; }
            set { comPortFunction = value; OnPropertyChanged("ComPortFunction"); }
        }

        public uint ComPortParameters
        {
            get { return comPortParameters; }
            set { comPortParameters = value; OnPropertyChanged("ComPortParameters"); }
        }

        public AuxPortFunction AuxPortFunction
        {
            get { return auxPortFunction; }
            set { auxPortFunction = value; OnPropertyChanged("AuxPortFunction"); }
        }

        public uint AuxPortParameters
        {
            get { return auxPortParameters; }
            set { auxPortParameters = value; OnPropertyChanged("AuxPortParameters"); }
        }

        /// <summary>
        /// The only way to clear the latch, for example after a caller has written the pipes. The
        /// six pipe setters can only set it.
        /// </summary>
        public bool UsbPipesDirty
        {
            get { return usbPipesDirty; }
            set { usbPipesDirty = value; OnPropertyChanged("UsbPipesDirty"); }
        }

        /// <summary>
        /// Enable flags of the four touch regions, region 1 first.
        /// </summary>
        public bool[] RegionEnabled
        {
            // Returns the live array, so writing an element changes this model at once but raises
            // no PropertyChanged.
            get { return regionEnabled; }
        }

        /// <summary>
        /// Region masks in top, bottom, left, right order, as percentages of the screen.
        /// </summary>
        public double[] RegionMask1
        {
            // Like RegionEnabled, each mask array is returned live, and writing an element raises
            // no notification.
            get { return regionMask1; }
        }

        public double[] RegionMask2
        {
            get { return regionMask2; }
        }

        public double[] RegionMask3
        {
            get { return regionMask3; }
        }

        public double[] RegionMask4
        {
            get { return regionMask4; }
        }

        /// <summary>
        /// Transform margin points in percent, as CalibrationViewModel shows them.
        /// </summary>
        public float PointCornerLTX { get; private set; }
        /// <summary>
        /// These have private setters and raise no PropertyChanged. They change only in
        /// UpdateTransformScreen, so a binding is not told when they change.
        /// </summary>
        public float PointCornerLTY { get; private set; }
        public float PointCornerRTX { get; private set; }
        public float PointCornerRTY { get; private set; }
        public float PointCornerRBX { get; private set; }
        public float PointCornerRBY { get; private set; }
        public float PointCornerLBX { get; private set; }
        public float PointCornerLBY { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// A copy that shares nothing with this instance, arrays included.
        /// </summary>
        public SettingsModel Clone()
        {
            // MemberwiseClone copies every field as it is, so value fields are independent but the
            // five arrays would still be shared with this instance.
            SettingsModel sm = (SettingsModel)MemberwiseClone();
            // Without this, the copy would keep the original's subscribers and notify them of
            // changes made to the copy.
            sm.PropertyChanged = null;
            // Each array is copied again, so after cloning, setting sm.RegionMask1[0] = 5 leaves
            // this instance's mask unchanged.
            sm.regionEnabled = (bool[])regionEnabled.Clone();
            sm.regionMask1 = (double[])regionMask1.Clone();
            sm.regionMask2 = (double[])regionMask2.Clone();
            sm.regionMask3 = (double[])regionMask3.Clone();
            sm.regionMask4 = (double[])regionMask4.Clone();
            return sm;
        }

        /// <summary>
        /// True when these pipes are already marked dirty or differ from other's, so that
        /// replacing this model by other still needs a pipe write.
        /// </summary>
        public bool CompareUsbPipesDirty(SettingsModel other)
        {
            // The checks stop at the first true one. If UsbPipesDirty is already set, other is
            // never read, even if it is null. Otherwise a single differing flag, such as
            // MouseEnablePipe false here and true in other, gives true.
            return UsbPipesDirty
                || TouchWindowsEnableData != other.TouchWindowsEnableData
                || TouchWindowsEnablePipe != other.TouchWindowsEnablePipe
                || TouchTelreroEnableData != other.TouchTelreroEnableData
                || TouchTelreroEnablePipe != other.TouchTelreroEnablePipe
                || MouseEnableData != other.MouseEnableData
                || MouseEnablePipe != other.MouseEnablePipe;
        }

        /// <summary>
        /// Bits 0 to 3 enable regions 1 to 4, the inverse of LoadTransformsAndRegionsMaskAsync.
        /// </summary>
        public byte RegionMaskEnabledToData()
        {
            // For example, flags [true, false, true, false] set bits 0 and 2, which gives 1 | 4 =
            // 5.
            byte data = 0;
            for (int i = 0; i < 4; i++)
            {
                if (regionEnabled[i])
                {
                    data |= (byte)(1 << i);
                }
            }
            return data;
        }

        /// <summary>
        /// The status the LED bars show for an LED: in group mode from its group and own
        /// visibility flags; otherwise against the same LED of the setup camera: Bad where their
        /// visibility differs, Skipped where both are hidden, else Good inside the saved Min to Max
        /// (range values) or between the saved value times the thresholds and within the caps. A
        /// reading of 32767, or a camera missing from the setup, stays Neutral.
        /// </summary>
        public LEDVisibilityStatus GetLedStatus(Led led, Camera setupCamera)
        {
            // A reading of 32767 is Neutral in every mode. A missing setup camera is Neutral only
            // outside group mode, because group mode never uses the camera.
            if (led.Value == 32767 || (VisibilityUsage != VisibilityUsage.Group && setupCamera == null))
            {
                return LEDVisibilityStatus.Neutral;
            }
            if (VisibilityUsage == VisibilityUsage.Group)
            {
                // A hidden group is Bad whatever the LED's own flag; otherwise the LED's own
                // visibility chooses between Good and Skipped.
                return !led.GroupVisibility ? LEDVisibilityStatus.Bad : led.Visibility ? LEDVisibilityStatus.Good : LEDVisibilityStatus.Skipped;
            }
            // The saved LED is looked up by the reading's Id, so both cameras must number their
            // LEDs the same way.
            Led saved = setupCamera.Leds[led.Id];
            // A visibility mismatch is Bad before any value is compared.
            if (saved.Visibility != led.Visibility)
            {
                return LEDVisibilityStatus.Bad;
            }
            if (!saved.Visibility)
            {
                return LEDVisibilityStatus.Skipped;
            }
            // In threshold mode, with a saved 1000 and factors 1.2 and 0.8, the reading must lie
            // from 800 to 1200 and also between the two caps, so 1250 is Bad. In range mode a null
            // saved Min or Max makes its lifted comparison false, so the reading is Bad.
            bool inBand = UseLEDRangeValues ? led.Value <= saved.Max && led.Value >= saved.Min
                : led.Value <= saved.Value * LedThresholdMax && led.Value <= LedThresholdMaxCap
                    && led.Value >= LedThresholdMinCap && led.Value >= saved.Value * LedThresholdMin;
            return inBand ? LEDVisibilityStatus.Good : LEDVisibilityStatus.Bad;
        }

        /// <summary>
        /// Gives a reading the band it is judged against, from the saved setup's camera.
        /// </summary>
        public void SetLedBand(Led led, Camera setupCamera)
        {
            // Unlike GetLedStatus, this has no null or group-mode check, so it needs a setup
            // camera that holds this LED's Id.
            Led saved = setupCamera.Leds[led.Id];
            if (UseLEDRangeValues == true)
            {
                // In range mode a missing saved bound falls back to the threshold bound, so a
                // saved Max alone still gets a Min of the saved value times LedThresholdMin.
                if (saved.Max == null)
                    led.Max = (int)(saved.Value * (LedThresholdMax));
                else
                    led.Max = saved.Max;

                if (saved.Min == null)
                    led.Min = (int)(saved.Value * (LedThresholdMin));
                else
                    led.Min = saved.Min;
            }
            else
            {
                // The cast truncates. A saved 333 with factors 1.2 and 0.8 gives 399.6 and 266.4,
                // stored as Max 399 and Min 266. The caps are not applied.
                led.Max = (int)(saved.Value * (LedThresholdMax));
                led.Min = (int)(saved.Value * (LedThresholdMin));
            }
        }

        /// <summary>
        /// Sets the matrix from the four calibration points (left-top, right-top, right-bottom,
        /// left-bottom, as fractions of the screen) and the margin points from them.
        /// </summary>
        public void SetTouchCalibrationPoints(System.Windows.Point[] calPoints)
        {
            // Only the first four points are read; fewer than four throws. They are converted to
            // System.Drawing.PointF because TouchTransform takes that type.
            PointF[] p = new PointF[4];
            for (int i = 0; i < 4; i++)
            {
                p[i] = new PointF((float)calPoints[i].X, (float)calPoints[i].Y);
            }
            // The transform is built with the same margin that UpdateTransformScreen uses for its
            // targets, so the two stay consistent.
            TouchTransform tt = new TouchTransform(SCREEN_CALIBRATION_MARGIN);
            tt.ResolveTransformMatrix(p);
            // Each element goes through its property setter, so every one of the nine values
            // raises its own PropertyChanged.
            M11 = tt.Matrix[0, 0];
            M12 = tt.Matrix[0, 1];
            M13 = tt.Matrix[0, 2];
            M21 = tt.Matrix[1, 0];
            M22 = tt.Matrix[1, 1];
            M23 = tt.Matrix[1, 2];
            M31 = tt.Matrix[2, 0];
            M32 = tt.Matrix[2, 1];
            M33 = tt.Matrix[2, 2];
            // This must run after all nine values are set, because it reads the matrix through M11
            // to M33.
            UpdateTransformScreen();
        }

        /// <summary>
        /// Takes the stylus or eraser area range a stylus calibration measured.
        /// </summary>
        public void SetStylusCalibrationSizes(double min, double max, StylusMode mode)
        {
            // Every mode other than Erase updates the stylus range. Both values are truncated, so
            // 12.9 is stored as 12.
            if (mode == StylusMode.Erase)
            {
                EraserMinArea = (int)min;
                EraserMaxArea = (int)max;
            }
            else
            {
                // Only the pair for the given mode changes; the other pair keeps its earlier
                // values.
                StylusMinArea = (int)min;
                StylusMaxArea = (int)max;
            }
        }

        /// <summary>
        /// Recomputes the margin points from the matrix: the inverse transform of the ideal
        /// calibration targets inside the margin.
        /// </summary>
        public void UpdateTransformScreen()
        {
            // With the 0.15 margin, the targets are (0.15, 0.15), (0.85, 0.15), (0.85, 0.85) and
            // (0.15, 0.85), in the same corner order as the calibration points.
            PointF pointLT = new PointF(SCREEN_CALIBRATION_MARGIN, SCREEN_CALIBRATION_MARGIN);
            PointF pointRT = new PointF(1 - SCREEN_CALIBRATION_MARGIN, SCREEN_CALIBRATION_MARGIN);
            PointF pointRB = new PointF(1 - SCREEN_CALIBRATION_MARGIN, 1 - SCREEN_CALIBRATION_MARGIN);
            PointF pointLB = new PointF(SCREEN_CALIBRATION_MARGIN, 1 - SCREEN_CALIBRATION_MARGIN);
            // The four points go in by ref and are read back afterwards, so their values after
            // this call are what the margin points are computed from.
            new TouchTransform(SCREEN_CALIBRATION_MARGIN).GetTransformPointsInverse(M11, M12, M13, M21, M22, M23, M31, M32, M33,
                ref pointLT, ref pointRT, ref pointRB, ref pointLB);
            // Fractions become percentages; for example, 0.15 becomes 15.
            PointCornerLTX = pointLT.X * 100;
            PointCornerLTY = pointLT.Y * 100;
            PointCornerRTX = pointRT.X * 100;
            PointCornerRTY = pointRT.Y * 100;
            PointCornerRBX = pointRB.X * 100;
            PointCornerRBY = pointRB.Y * 100;
            PointCornerLBX = pointLB.X * 100;
            PointCornerLBY = pointLB.Y * 100;
        }

        /// <summary>
        /// Reads the power mode report (byte 1 is the mode) from the connected device, into a
        /// buffer of the Input report's length as every Ex read; NotAvailable when it cannot be read.
        /// </summary>
        public DevicePowerMode GetPowerMode()
        {
            // The buffer has the length of the Input report rather than of a power mode report.
            byte[] report = new byte[InFeatureReport.Input.GetLength()];
            // Byte 0 carries the report id that selects which feature report is read.
            report[0] = (byte)InFeatureReport.PowerMode;
            // When the device is not connected, the read is skipped because || stops at the first
            // true operand.
            if (!TelreroUSB.Instance.IsConnected || !TelreroUSB.Instance.ReadFeatureReportEx(report))
            {
                return DevicePowerMode.NotAvailable;
            }
            // The enum cast does not check the byte, so a value with no named DevicePowerMode
            // member comes back as that raw number.
            return (DevicePowerMode)report[1];
        }

        private void OnPropertyChanged(string name)
        {
            // Copying the handler first means that a subscriber removed after the null check
            // cannot leave a null delegate to be called.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
    }
}
