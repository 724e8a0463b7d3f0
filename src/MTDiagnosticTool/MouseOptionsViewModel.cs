/*
 * Holds the mouse settings for one wizard page: the mode, the right-click switch and sensitivity,
 * the dead band and the move-track switch. Several properties are other views of the same backing
 * field. MouseRightClickSensitivityEx and MouseRightClickSensitivityPiePoint are derived from the
 * sensitivity, and MouseDeadBandRadius is derived from the dead band. Each setter therefore raises
 * change notifications for every view of the field it writes, so that controls bound to any of
 * them stay in step. The four IsMouseMode flags all read the single mouseMode field, so a bound
 * group of radio buttons shows exactly one mode as selected.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;

// Media APIs
using System.Windows;

using Cinch;
using Telrero.USBLib;


namespace MTDiagnosticTool
{
	public class MouseOptionsViewModel : PageBaseViewModel
	{
		/// <summary>
		/// Pi/180. The pie point getter uses it to turn degrees into the radians that Math.Cos and
		/// Math.Sin take.
		/// </summary>
		const double DEGTORAD = 0.0174532925;
		//360/2*PI
		const double RADTODEG = 57.295779513;

		/// <summary>
		/// The defaults are assigned through the properties, so their clamps and notifications
		/// apply. Sensitivity 2.0 reads back as 20 through MouseRightClickSensitivityEx.
		/// </summary>
		public MouseOptionsViewModel()
		{
			MouseMode = MouseMode.Normal;
			MouseRightClickEnable = true;
			MouseRightClickSensitivity = 2.0;
			MouseDeadBand = 10;
			MouseMoveTrackMode = true;
		}

		#region Variables
		MouseMode mouseMode;
		bool mouseRightClickEnable;
		double mouseRightClickSensitivity;
		int mouseDeadBand;
		bool mouseMoveTrackMode;
		#endregion

		#region Property Change Args
		/// <summary>
		/// Each args object is built once per type and reused on every notification, instead of
		/// being created on each change.
		/// </summary>
		static PropertyChangedEventArgs mouseModeDisabledChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.IsMouseModeDisabled);
		static PropertyChangedEventArgs mouseModeNormalChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.IsMouseModeNormal);
		static PropertyChangedEventArgs mouseModeClickTouchDownChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.IsMouseModeClickTouchDown);
		static PropertyChangedEventArgs mouseModeClickTouchUpChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.IsMouseModeClickTouchUp);
		static PropertyChangedEventArgs mouseModeChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseMode);
		static PropertyChangedEventArgs mouseRightClickEnableChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseRightClickEnable);
		static PropertyChangedEventArgs mouseRightClickSensitivityChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseRightClickSensitivity);
		static PropertyChangedEventArgs mouseRightClickSensitivityExChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseRightClickSensitivityEx);
		static PropertyChangedEventArgs mouseRightClickSensitivityPiePointChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseRightClickSensitivityPiePoint);
		static PropertyChangedEventArgs mouseDeadBandChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseDeadBand);
		static PropertyChangedEventArgs mouseDeadBandRadiusChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseDeadBandRadius);
		static PropertyChangedEventArgs mouseMoveTrackModeChangeArgs = ObservableHelper.CreateArgs<MouseOptionsViewModel>(x => x.MouseMoveTrackMode);
		#endregion

		#region Properties
		/// <summary>
		/// Notify Mouse Mode Changes
		/// </summary>
		public void MouseModePropertyChanged() {
			// All four flags are raised together because each one is computed from mouseMode. A
			// mode change turns one flag off and another on.
			NotifyPropertyChanged(mouseModeDisabledChangeArgs);
			NotifyPropertyChanged(mouseModeNormalChangeArgs);
			NotifyPropertyChanged(mouseModeClickTouchDownChangeArgs);
			NotifyPropertyChanged(mouseModeClickTouchUpChangeArgs);
		}
		/// <summary>
		/// Mouse Disable Mode
		/// </summary>
		public bool IsMouseModeDisabled {
			get {
				return mouseMode == MouseMode.Disabled;
			}
			set {
				MouseMode = MouseMode.Disabled;
				MouseModePropertyChanged();
			}
		}
		/// <summary>
		/// Mouse Normal Mode
		/// </summary>
		public bool IsMouseModeNormal {
			get {
				return mouseMode == MouseMode.Normal;
			}
			set {
				MouseMode = MouseMode.Normal;
				MouseModePropertyChanged();
			}
		}
		/// <summary>
		/// Mouse ClickTouchDown Mode 
		/// </summary>
		public bool IsMouseModeClickTouchDown {
			get {
				return mouseMode == MouseMode.ClickTouchDown;
			}
			set {
				MouseMode = MouseMode.ClickTouchDown;
				MouseModePropertyChanged();
			}
		}
		/// <summary>
		/// Mouse ClickTouchUp Mode
		/// </summary>
		public bool IsMouseModeClickTouchUp {
			get {
				return mouseMode == MouseMode.ClickTouchUp;
			}
			set {
				MouseMode = MouseMode.ClickTouchUp;
				MouseModePropertyChanged();
			}
		}
		/// <summary>
		/// Sets Mouse Mode
		/// </summary>
		public MouseMode MouseMode {
			get { 
				return mouseMode;
			}
			set {
				// There is no equality check, so assigning the current mode still raises MouseMode
				// and all four flags.
				mouseMode = value;
				NotifyPropertyChanged(mouseModeChangeArgs);
				MouseModePropertyChanged();
			}
		}
		/// <summary>
		/// Mouse Right Click Enable
		/// </summary>
		public bool MouseRightClickEnable {
			get {
				return mouseRightClickEnable;
			}
			set {
				mouseRightClickEnable = value;
				NotifyPropertyChanged(mouseRightClickEnableChangeArgs);
			}
		}
		/// <summary>
		/// Mouse Right Click Sensitivity(0-3)
		/// </summary>
		public double MouseRightClickSensitivity {
			get {
				return mouseRightClickSensitivity;
			}
			// Values of 3.0 or more are stored as 3.0. Values below 3.0, including negative ones,
			// are stored as given.
			set {
				//boundary condition
				if (value >= 3.0) {
					value = 3.0; 
				}
				mouseRightClickSensitivity = value;
				NotifyPropertyChanged(mouseRightClickSensitivityChangeArgs);
				// Ex and the pie point are computed from this field, so they are raised too.
				NotifyPropertyChanged(mouseRightClickSensitivityExChangeArgs);
				NotifyPropertyChanged(mouseRightClickSensitivityPiePointChangeArgs);
			}
		}
		/// <summary>
		/// Mouse Right Click Sensitivity(0-30) 
		/// </summary>
		public int MouseRightClickSensitivityEx {
			get {
				// The cast truncates toward zero. For example, 1.25 becomes 12.5, which is stored
				// as 12.
				return (int)(mouseRightClickSensitivity * 10.0);
			}
			// Values above 30 are stored as 30, and the value is divided by 10 into the shared
			// field. For example, 25 becomes 2.5. The field is written directly, so the 3.0 clamp
			// in MouseRightClickSensitivity is not run, but 30/10 gives the same maximum.
			set {
				//boundary condition
				if (value > 30) {
					value = 30;
				}
				mouseRightClickSensitivity = ((double)value / 10.0);
				NotifyPropertyChanged(mouseRightClickSensitivityExChangeArgs);
				NotifyPropertyChanged(mouseRightClickSensitivityChangeArgs);
				NotifyPropertyChanged(mouseRightClickSensitivityPiePointChangeArgs);
			}
		}
		/// <summary>
		/// GUI Mouse Right Click Sensitivity Pie: this value calculte by Sensitivity
		/// </summary>
		public Point MouseRightClickSensitivityPiePoint {
			get {
				// The angle is 30 degrees per unit of sensitivity, starting from -90 degrees, on a
				// circle of radius 50 centred at (75,75). With y growing downward as in WPF,
				// sensitivity 0 gives (75,25) at the top and 3.0 gives (125,75) at the right.
				// Sensitivity 2.0 gives -30 degrees, which gives (118,50) after truncation.
				double angle = 30.0 * mouseRightClickSensitivity * DEGTORAD - 90.0 * DEGTORAD;
				int endX = (int)(75.0 + 50 * Math.Cos(angle));
				int endY = (int)(75.0 + 50 * Math.Sin(angle));
				return new Point(endX, endY);
			}
			// Assigned values are discarded. The point is only ever computed from the sensitivity.
			set {
			}
		}
		/// <summary>
		/// Mouse Dead Band(0-25)
		/// </summary>
		public int MouseDeadBand {
			get {
				return mouseDeadBand;
			}
			// Values outside 0 to 25 are ignored. Both notifications are still raised, so a bound
			// control re-reads the value that was kept.
			set {
				// set value condition.
				if (value >= 0 && value <= 25) {
					mouseDeadBand = value;
				}
				NotifyPropertyChanged(mouseDeadBandChangeArgs);
				NotifyPropertyChanged(mouseDeadBandRadiusChangeArgs);
			}
		}
		/// <summary>
		/// Mouse Dead Band Radius(0-50) EX
		/// </summary>
		public int MouseDeadBandRadius {
			get {
				// The radius is twice the dead band. For example, a dead band of 10 gives 20.
				return (mouseDeadBand * 2);
			}
			set {
				// set value condition.
				if (value >= 0 && value <= 50) {
					// Integer division drops odd values. For example, 21 stores a dead band of 10,
					// which reads back as a radius of 20.
					mouseDeadBand = value / 2;
				}
				NotifyPropertyChanged(mouseDeadBandChangeArgs);
				NotifyPropertyChanged(mouseDeadBandRadiusChangeArgs);
			}
		}
		/// <summary>
		/// Mouse Move Track Mode
		/// </summary>
		public bool MouseMoveTrackMode {
			get {
				return mouseMoveTrackMode;
			}
			set {
				mouseMoveTrackMode = value;
				NotifyPropertyChanged(mouseMoveTrackModeChangeArgs);
			}
		}

		#endregion
	}
}
