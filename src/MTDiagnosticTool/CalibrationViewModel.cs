/*
 * Backs a calibration page with a bindable 3x3 touch transform matrix, four corner points, touch
 * borders and a gain/offset pair, kept in percent or scaled form for the view. A
 * Helpers.TouchTransform instance holds the working matrix: reset and calibration code write it,
 * then copy each element into the M11..M33 properties. Identity checks and corner updates read the
 * M properties back instead. Calibration starts from CalibrateTouchesCommand, which may first
 * reset the local matrix and broadcast a device matrix reset, then runs a
 * TouchCalibrationViewModel. Its completion arrives through a mediator message and becomes a new
 * matrix and corner set.
 */
using System.ComponentModel;
using System.Linq;
using Cinch;
using System.Drawing;
using MTDiagnosticTool.Helpers;
using System.Windows;

namespace MTDiagnosticTool
{
    /// <summary>
    /// ViewModel for the CalibrationWindow.  
    /// </summary>
    public class CalibrationViewModel : PageBaseViewModel
    {
        // Command
        public SimpleCommand<object, object> ResetTouchTransformCommand { get; private set; }
        public SimpleCommand<object, object> CalibrateTouchesCommand { get; private set; }

        // Message boxes and dialogs
        private IMessageBoxService messageBoxService;
        private IUIVisualizerService uiVisualizerService;

        private const float SCREEN_SIZE = 70;
        /// <summary>
        /// Border margin in percent: borders start at 15 and 85, and the default right and bottom
        /// corners sit at 100 - 15 = 85.
        /// </summary>
        private const int TOUCH_BORDER_MARGIN = 15;


        /// <summary>
        /// Calibration margin as a fraction of the screen; times 100 it gives the default left and
        /// top corner positions of about 15, the same as TOUCH_BORDER_MARGIN.
        /// </summary>
        private const float SCREEN_CALIBRATION_MARGIN = 0.15f;
        private const float TRANSFORM_MATRIX_MULTIPLIER = 100000f;
        /// <summary>
        /// Scales the raw offsets shown by TouchPositionOffsetX and TouchPositionOffsetY, so raw
        /// 0.025 shows as 2.5; the gain properties return their values unscaled.
        /// </summary>
        private const float GAIN_MULTIPLIER = 100f;
        /// <summary>
        /// Scales raw offsets into the integer forms TouchPositionOffsetXEx and
        /// TouchPositionOffsetYEx, so raw 0.025 becomes 250.
        /// </summary>
        private const float OFFSET_MULTIPLIER = 10000f;

        // Calibration View Model
        string infoPopupMessage;

        /// <summary>
        /// Collects the calibration points; it is created once in the constructor and reused by
        /// every run of CalibrateTouchesCommand.
        /// </summary>
        private TouchCalibrationViewModel touchCalibrationVM;


        // Touch transformation data
        Helpers.TouchTransform tt;             // Touch transform object
        /// <summary>
        /// Bindable copy of tt.Matrix. CheckMatrixIdentity and UpdateTransformScreen read these
        /// fields, so a value set through the M properties counts there even though nothing in this
        /// class copies it back into tt.Matrix.
        /// </summary>
        private float m11, m12, m13,
                      m21, m22, m23,
                      m31, m32, m33;           // Touch transformation matrix


        // Touch transformation states
        static PropertyChangedEventArgs selectedTouchTransformModeChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.SelectedTouchTransformMode);
        /// <summary>
        /// Current transform-mode selection as bound by the view; the constructor starts it at
        /// false.
        /// </summary>
        private bool selectedTouchTransformMode;

        /// <summary>
        /// Earlier mode state read by ShouldSaveAutoCalibrationMatrix; unlike the current state,
        /// its property raises no change notification.
        /// </summary>
        private bool selectedTouchTransformModeOld;

        /// <summary>
        /// Corners of the calibrated area in percent (0 to 100), stored as float; LT, RT, RB and LB
        /// take the order of the four points given to SetTouchCalibrationPoints.
        /// </summary>
        PointF pointCornerLT;                          // Touch transformation margin corner points
        PointF pointCornerRT;
        PointF pointCornerRB;
        PointF pointCornerLB;
        /// <summary>
        /// Exposes SCREEN_CALIBRATION_MARGIN as a fraction; the constructor also hands this value
        /// to TouchCalibrationViewModel.
        /// </summary>
        public double ScreenCalibrationMargin 
        {
            get
            {
                return SCREEN_CALIBRATION_MARGIN;
            }
        }
        /// <summary>
        /// Exposes the constant for binding; nothing in this class multiplies by it.
        /// </summary>
        public float TransformMatrixMultiplier 
        { 
            get
            {
            return TRANSFORM_MATRIX_MULTIPLIER;
            }
        }
        public float GainMultiplier
        {
            get
            {
            return GAIN_MULTIPLIER;
            }
        }
        public float OffsetMultiplier
        {
            get
            {
            return OFFSET_MULTIPLIER;
            }
        }

        /// <summary>
        /// Offsets are kept raw and shown scaled by GAIN_MULTIPLIER or OFFSET_MULTIPLIER; gains are
        /// kept and shown as they are, with 1 meaning no scaling after a reset.
        /// </summary>
        private double touchPositionOffsetX, touchPositionOffsetY;  // Touch transformation gain and offset
        private double touchPositionGainX, touchPositionGainY;
        static PropertyChangedEventArgs topBorderChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TopBorder),
                                        bottomBorderChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.BottomBorder),
                                        leftBorderChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.LeftBorder),
                                        rightBorderChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.RightBorder);
        /// <summary>
        /// Borders in percent; their setters keep only values from 0 to 100.
        /// </summary>
        private double topBorder, bottomBorder, leftBorder, rightBorder;


        #region -- Initialization --

        /// <summary>
        /// Order matters: tt is created before ResetTouchTransform runs, since that method calls
        /// tt.ResetTransformMatrix and would throw a NullReferenceException on a null tt.
        /// </summary>
        public CalibrationViewModel(IUIVisualizerService uiVisualizerService, IMessageBoxService messageBoxService)
        {
            this.uiVisualizerService = uiVisualizerService;
            this.messageBoxService = messageBoxService;

            ResetTouchTransformCommand = new SimpleCommand<object, object>(ExecuteResetTouchTransformCommand);
            CalibrateTouchesCommand = new SimpleCommand<object, object>(ExecuteCalibrateTouchesCommand);
            // Registers the completion handler so calibration results reach
            // SetTouchCalibrationPoints.
            Mediator.Instance.RegisterHandler<TouchCalibrationViewModel>("WizardTouchCalibrationCompleteMessage", WizardTouchCalibrationCompleteMessageSink);

            // Child calibration view model built with the fractional margin; its
            // StartCalibrationCommand is what CalibrateTouchesCommand runs.
            touchCalibrationVM = new TouchCalibrationViewModel(uiVisualizerService, messageBoxService, ScreenCalibrationMargin, true);

            selectedTouchTransformMode = false;
            selectedTouchTransformModeOld = false;

            tt = new Helpers.TouchTransform(SCREEN_CALIBRATION_MARGIN);

            // Sets the identity matrix, gain 1, offset 0 and the default corners through the
            // properties, so the view receives a notification for each value.
            ResetTouchTransform();

            // Borders start 15 percent in from each edge: top and left at 15, bottom and right at
            // 85.
            TopBorder = TOUCH_BORDER_MARGIN;
            BottomBorder = 100 - TOUCH_BORDER_MARGIN;
            LeftBorder = TOUCH_BORDER_MARGIN;
            RightBorder = 100 - TOUCH_BORDER_MARGIN;
        }

        #endregion


        #region -- Access to properties --
        // Touch selected state
        public bool SelectedTouchTransformMode
        {
            get { return selectedTouchTransformMode; }
            set
            {
                selectedTouchTransformMode = value;
                NotifyPropertyChanged(selectedTouchTransformModeChangeArgs);
            }
        }

        public double TopBorder
        {
            get { return topBorder; }
            set
            {
                // A value outside 0 to 100 is dropped, but the notification below still fires, so
                // a bound control reads back the value that was kept.
                if (value >= 0 && value <= 100)
                {
                    topBorder = value;
                }
                NotifyPropertyChanged(topBorderChangeArgs);
            }
        }
        public double BottomBorder
        {
            get { return bottomBorder; }
            set
            {
                // Same 0 to 100 rule as TopBorder.
                if (value >= 0 && value <= 100)
                {
                    bottomBorder = value;
                }
                NotifyPropertyChanged(bottomBorderChangeArgs);
            }
        }

        public double LeftBorder
        {
            get { return leftBorder; }
            set
            {
                if (value >= 0 && value <= 100)
                {
                    // Same 0 to 100 rule as TopBorder.
                    leftBorder = value;
                }
                NotifyPropertyChanged(leftBorderChangeArgs);
            }
        }

        public double RightBorder
        {
            get { return rightBorder; }
            set
            {
                if (value >= 0 && value <= 100)
                {
                    // Same 0 to 100 rule as TopBorder.
                    rightBorder = value;
                }
                NotifyPropertyChanged(rightBorderChangeArgs);
            }
        }


        // Transform matrix
        static PropertyChangedEventArgs m11ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M11),
                                        m12ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M12),
                                        m13ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M13),
                                        m21ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M21),
                                        m22ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M22),
                                        m23ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M23),
                                        m31ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M31),
                                        m32ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M32),
                                        m33ChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.M33);
        /// <summary>
        /// Each element setter stores the value and notifies, with no range check; nothing here
        /// pushes it into tt.Matrix.
        /// </summary>
        public float M11 { get { return m11; } set { m11 = value; NotifyPropertyChanged(m11ChangeArgs); } }
        public float M12 { get { return m12; } set { m12 = value; NotifyPropertyChanged(m12ChangeArgs); } }
        public float M13 { get { return m13; } set { m13 = value; NotifyPropertyChanged(m13ChangeArgs); } }
        public float M21 { get { return m21; } set { m21 = value; NotifyPropertyChanged(m21ChangeArgs); } }
        public float M22 { get { return m22; } set { m22 = value; NotifyPropertyChanged(m22ChangeArgs); } }
        public float M23 { get { return m23; } set { m23 = value; NotifyPropertyChanged(m23ChangeArgs); } }
        public float M31 { get { return m31; } set { m31 = value; NotifyPropertyChanged(m31ChangeArgs); } }
        public float M32 { get { return m32; } set { m32 = value; NotifyPropertyChanged(m32ChangeArgs); } }
        public float M33 { get { return m33; } set { m33 = value; NotifyPropertyChanged(m33ChangeArgs); } }


        // Transform active state
        public bool SelectedTouchTransformModeOld
        {
            get { return selectedTouchTransformModeOld; }
            set
            {
                selectedTouchTransformModeOld = value;
            }
        }


        // Transform margins
        static PropertyChangedEventArgs pointCornerLTXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerLTX),
                                        pointCornerLTYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerLTY),
                                        pointCornerRTXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerRTX),
                                        pointCornerRTYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerRTY),
                                        pointCornerRBXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerRBX),
                                        pointCornerRBYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerRBY),
                                        pointCornerLBXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerLBX),
                                        pointCornerLBYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.PointCornerLBY);
        /// <summary>
        /// Corner setters narrow the double to float, so precision beyond float is lost; the
        /// getters widen it back.
        /// </summary>
        public double PointCornerLTX { get { return pointCornerLT.X; } set { pointCornerLT.X = (float)value; NotifyPropertyChanged(pointCornerLTXChangeArgs); } }
        public double PointCornerLTY { get { return pointCornerLT.Y; } set { pointCornerLT.Y = (float)value; NotifyPropertyChanged(pointCornerLTYChangeArgs); } }
        public double PointCornerRTX { get { return pointCornerRT.X; } set { pointCornerRT.X = (float)value; NotifyPropertyChanged(pointCornerRTXChangeArgs); } }
        public double PointCornerRTY { get { return pointCornerRT.Y; } set { pointCornerRT.Y = (float)value; NotifyPropertyChanged(pointCornerRTYChangeArgs); } }
        public double PointCornerRBX { get { return pointCornerRB.X; } set { pointCornerRB.X = (float)value; NotifyPropertyChanged(pointCornerRBXChangeArgs); } }
        public double PointCornerRBY { get { return pointCornerRB.Y; } set { pointCornerRB.Y = (float)value; NotifyPropertyChanged(pointCornerRBYChangeArgs); } }
        public double PointCornerLBX { get { return pointCornerLB.X; } set { pointCornerLB.X = (float)value; NotifyPropertyChanged(pointCornerLBXChangeArgs); } }
        public double PointCornerLBY { get { return pointCornerLB.Y; } set { pointCornerLB.Y = (float)value; NotifyPropertyChanged(pointCornerLBYChangeArgs); } }

        // Gain and offset
        static PropertyChangedEventArgs touchPositionOffsetXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionOffsetX),
                                        touchPositionOffsetYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionOffsetY),
                                        touchPositionOffsetXExChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionOffsetXEx),
                                        touchPositionOffsetYExChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionOffsetYEx),
                                        touchPositionGainXChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionGainX),
                                        touchPositionGainYChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.TouchPositionGainY);
        /// <summary>
        /// Displayed offset X is the raw offset times 100, e.g. 0.02 shows as 2.
        /// </summary>
        public double TouchPositionOffsetX { get { return touchPositionOffsetX * GAIN_MULTIPLIER; } set { touchPositionOffsetX = value / GAIN_MULTIPLIER; NotifyPropertyChanged(touchPositionOffsetXChangeArgs); NotifyPropertyChanged(touchPositionOffsetXExChangeArgs); } }
        /// <summary>
        /// Y follows the same times-100 display rule as X; setting it divides by 100 and notifies
        /// both the scaled and the integer form, since both read the same field.
        /// </summary>
        public double TouchPositionOffsetY { get { return touchPositionOffsetY * GAIN_MULTIPLIER; } set { touchPositionOffsetY = value / GAIN_MULTIPLIER; NotifyPropertyChanged(touchPositionOffsetYChangeArgs); NotifyPropertyChanged(touchPositionOffsetYExChangeArgs); } }
        
        /// <summary>
        /// Integer view of the raw offset. The getter multiplies by 10000 and truncates toward
        /// zero, so raw 0.02345 reads as 234. Setting 250 stores 250 / 10000 = 0.025, computed in
        /// float because the divisor is a float, and TouchPositionOffsetX then shows 2.5.
        /// </summary>
        public int TouchPositionOffsetXEx { get { return (int)(touchPositionOffsetX * OFFSET_MULTIPLIER); } set { touchPositionOffsetX = value / OFFSET_MULTIPLIER; NotifyPropertyChanged(touchPositionOffsetXExChangeArgs); NotifyPropertyChanged(touchPositionOffsetXChangeArgs); } }
        /// <summary>
        /// Same for Y; each setter notifies both properties, so two controls bound to one offset
        /// stay in step.
        /// </summary>
        public int TouchPositionOffsetYEx { get { return (int)(touchPositionOffsetY * OFFSET_MULTIPLIER); } set { touchPositionOffsetY = value / OFFSET_MULTIPLIER; NotifyPropertyChanged(touchPositionOffsetYExChangeArgs); NotifyPropertyChanged(touchPositionOffsetYChangeArgs); } }
        
        /// <summary>
        /// Gains are stored and shown unscaled; ResetTouchGainOffsetTransform sets them to 1.
        /// </summary>
        public double TouchPositionGainX {get {return touchPositionGainX;} set { touchPositionGainX = value; NotifyPropertyChanged(touchPositionGainXChangeArgs); } }
        public double TouchPositionGainY {get {return touchPositionGainY; } set { touchPositionGainY = value; NotifyPropertyChanged(touchPositionGainYChangeArgs); } }


        #endregion


        #region -- Utility function --

        // Reset touch gain/offset transform data
        public void ResetTouchGainOffsetTransform()
        {
            // Goes through the properties so the view sees the reset; an offset of 0 in display
            // form is also 0 raw.
            TouchPositionOffsetX = 0;
            TouchPositionOffsetY = 0;
            TouchPositionGainX = 1;
            TouchPositionGainY = 1;
        }


        // Initialize touch transformation, including transfrom matrix, margin data and gain/offset data.
        public void ResetTouchTransform()
        {
            // Clears gain and offset along with the matrix, so after a reset every transform value
            // is at its neutral setting.
            ResetTouchGainOffsetTransform();

            // Set matrix to identity
            tt.ResetTransformMatrix();

            // Initialize transform matrix
            M11 = tt.Matrix[0, 0];
            // Copies each element of tt.Matrix into the bound properties, each raising its own
            // notification.
            M12 = tt.Matrix[0, 1];
            M13 = tt.Matrix[0, 2];
            M21 = tt.Matrix[1, 0];
            M22 = tt.Matrix[1, 1];
            M23 = tt.Matrix[1, 2];
            M31 = tt.Matrix[2, 0];
            M32 = tt.Matrix[2, 1];
            M33 = tt.Matrix[2, 2];

            // Initialize transform margin points
            PointCornerLTX = SCREEN_CALIBRATION_MARGIN * 100;
            // Default corners form the margin rectangle in percent: LT (15, 15), RT (85, 15), RB
            // (85, 85), LB (15, 85), with 15 from 0.15 × 100 and 85 from 100 - 15.
            PointCornerLTY = SCREEN_CALIBRATION_MARGIN * 100;
            PointCornerRTX = 100-TOUCH_BORDER_MARGIN;
            PointCornerRTY = SCREEN_CALIBRATION_MARGIN * 100;
            PointCornerRBX = 100-TOUCH_BORDER_MARGIN;
            PointCornerRBY = 100- TOUCH_BORDER_MARGIN;
            PointCornerLBX = SCREEN_CALIBRATION_MARGIN * 100;
            PointCornerLBY = 100-TOUCH_BORDER_MARGIN;
        }



        // Set matrix calibration by four corner points.
        public void SetTouchCalibrationPoints(System.Windows.Point[] calPoints)
        {
            // Starts from a full reset, so gain and offset return to 1 and 0 and the earlier
            // matrix is discarded before the new one is resolved.
            ResetTouchTransform();

            // Needs at least four points in LT, RT, RB, LB order; a shorter array throws
            // IndexOutOfRangeException. Each coordinate is narrowed to float for the helper.
            PointF[] p = new PointF[4];
            p[0].X = (float)calPoints[0].X;
            p[0].Y = (float)calPoints[0].Y;
            p[1].X = (float)calPoints[1].X;
            p[1].Y = (float)calPoints[1].Y;
            p[2].X = (float)calPoints[2].X;
            p[2].Y = (float)calPoints[2].Y;
            p[3].X = (float)calPoints[3].X;
            p[3].Y = (float)calPoints[3].Y;

            if (tt == null) return;
            // tt.ResolveTransformMatrix receives the four points; whatever it leaves in tt.Matrix
            // is then copied into the bound properties.
            tt.ResolveTransformMatrix(p);

            // Initialize transform matrix
            M11 = tt.Matrix[0, 0];
            M12 = tt.Matrix[0, 1];
            M13 = tt.Matrix[0, 2];
            M21 = tt.Matrix[1, 0];
            M22 = tt.Matrix[1, 1];
            M23 = tt.Matrix[1, 2];
            M31 = tt.Matrix[2, 0];
            M32 = tt.Matrix[2, 1];
            M33 = tt.Matrix[2, 2];

            // Initialize transform margin points
            PointCornerLTX = p[0].X * 100;
            // Points are taken as screen fractions and stored as percent: an LT point of (0.12,
            // 0.1) becomes corner (12, 10).
            PointCornerLTY = p[0].Y * 100;
            PointCornerRTX = p[1].X * 100;
            PointCornerRTY = p[1].Y * 100;
            PointCornerRBX = p[2].X * 100;
            PointCornerRBY = p[2].Y * 100;
            PointCornerLBX = p[3].X * 100;
            PointCornerLBY = p[3].Y * 100;
        }

        // Update transform margin points by user input
        public void UpdateTransformScreen()
        {
            // Begins from the fixed margin rectangle in fractions, (0.15, 0.15) to (0.85, 0.85),
            // not from the stored corners, so repeated calls do not build on earlier results.
            PointF PointLT = new PointF(SCREEN_CALIBRATION_MARGIN, SCREEN_CALIBRATION_MARGIN);
            PointF PointRT = new PointF(1 - SCREEN_CALIBRATION_MARGIN, SCREEN_CALIBRATION_MARGIN);
            PointF PointRB = new PointF(1 - SCREEN_CALIBRATION_MARGIN, 1 - SCREEN_CALIBRATION_MARGIN);
            PointF PointLB = new PointF(SCREEN_CALIBRATION_MARGIN, 1 - SCREEN_CALIBRATION_MARGIN);

            {
                // Passes the current bound matrix values, not tt.Matrix; the helper overwrites the
                // four points through the ref arguments.
                tt.GetTransformPointsInverse(M11, M12, M13,
                                         M21, M22, M23,
                                         M31, M32, M33,
                                         ref PointLT, ref PointRT, ref PointRB, ref PointLB);
            }


            // Returned points are scaled to percent for the corner properties, so a returned X of
            // 0.2 becomes 20.
            PointCornerLTX = PointLT.X * 100;
            PointCornerLTY = PointLT.Y * 100;
            PointCornerRTX = PointRT.X * 100;
            PointCornerRTY = PointRT.Y * 100;
            PointCornerRBX = PointRB.X * 100;
            PointCornerRBY = PointRB.Y * 100;
            PointCornerLBX = PointLB.X * 100;
            PointCornerLBY = PointLB.Y * 100;
        }


        // Check if transformation matrix is identity; if not, can not restore back to 100% screen
        public bool CheckMatrixIdentity()
        {
            // Tests the bound M values, so values set through the M properties are checked even
            // when tt.Matrix holds something else.
            return tt.CheckMatrixIdentity(M11, M12, M13,
                                          M21, M22, M23,
                                          M31, M32, M33);
        }


        // Check if save automatic matrix in config file, only effective while transitioning from unactive to active
        public bool ShouldSaveAutoCalibrationMatrix()
        {
            // Outcomes: with the old mode off the result is true; with it on, the result is false
            // only when the matrix is identity, otherwise true.
            if (!selectedTouchTransformModeOld) return true;
            if (CheckMatrixIdentity()) return false;
            return true;
        }

        #endregion


        #region -- View model callbacks --
        private void ExecuteResetTouchTransformCommand(object args)
        {
            ResetTouchTransform();
        }


        private void ExecuteCalibrateTouchesCommand(object args)
        {
            // An identity matrix starts calibration straight away; any other matrix needs the user
            // to confirm the reset first.
            if (!CheckMatrixIdentity())
            {
                InfoPopupMessage = "Device touch transform data will be reset";
                // The popup gets this view model as its data context, which is how
                // InfoPopupMessage reaches it. Only an explicit false result cancels; a null
                // result goes on as if confirmed.
                if (uiVisualizerService.ShowDialog("OkCancelPopup", this) == false)
                    return;

                // Resets locally, then broadcasts a device matrix reset, both before new points
                // are collected.
                ResetTouchTransform();

                ResetDeviceTransformMatrix();
            }

            // Starts point collection; the results come back through
            // WizardTouchCalibrationCompleteMessageSink.
            touchCalibrationVM.StartCalibrationCommand.Execute(null);
            
        }

        [MediatorMessageSink("WizardTouchCalibrationCompleteMessage")]
        private void WizardTouchCalibrationCompleteMessageSink(TouchCalibrationViewModel tcVM)
        {
            // CalTouch supplies the four corner points in the order SetTouchCalibrationPoints
            // expects.
            SetTouchCalibrationPoints(tcVM.CalTouch);
        }

        private void ResetDeviceTransformMatrix()
        {
            // Broadcasts to the mediator's colleagues with this view model as the payload; nothing
            // here waits for a reply.
            Mediator.Instance.NotifyColleagues("ResetDeviceTransformMatrixMessage", this);
        }


        #endregion


        #region -- Info popup --

        /// <summary>
        /// Set before the OkCancelPopup is shown, so the popup's binding displays the current text.
        /// </summary>
        public string InfoPopupMessage
        {
            get { return infoPopupMessage; }
            set
            {
                infoPopupMessage = value;
                NotifyPropertyChanged(infoPopupMessageChangeArgs);
            }
        }
        static PropertyChangedEventArgs infoPopupMessageChangeArgs = ObservableHelper.CreateArgs<CalibrationViewModel>(x => x.InfoPopupMessage);
        #endregion

	}
}
