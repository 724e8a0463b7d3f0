using System.ComponentModel;

using Cinch;

namespace MTDiagnosticTool
{
	/// <summary>
	/// View model for the host system page. The Mac transform flag is true exactly when the OS type
	/// is MAC.
	/// </summary>
	public class OSViewModel : PageBaseViewModel
	{
		public OSViewModel()
		{
			// The fields are set directly, so no notifications fire during construction.
			touchMacTransformEnable = false;
			osType = OSType.Windows;
		}

		#region Variables
		bool touchMacTransformEnable;
		OSType osType;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs touchMacTransformEnableChangeArgs = ObservableHelper.CreateArgs<OSViewModel>(x => x.TouchMacTransformEnable);
		static PropertyChangedEventArgs Windows78ChangeArgs = ObservableHelper.CreateArgs<OSViewModel>(x => x.IsWindows78);
		static PropertyChangedEventArgs MACOSChangeArgs = ObservableHelper.CreateArgs<OSViewModel>(x => x.IsMACOS);
		static PropertyChangedEventArgs LinuxChangeArgs = ObservableHelper.CreateArgs<OSViewModel>(x => x.IsLinux);
		static PropertyChangedEventArgs OtherOSChangeArgs = ObservableHelper.CreateArgs<OSViewModel>(x => x.IsOtherOS);
		#endregion

		#region Properties
		public bool TouchMacTransformEnable {
			get {
				return touchMacTransformEnable;
			}
			set {
				touchMacTransformEnable = value;
				// Keeps the OS type in step with the flag. Turning it off falls back to Windows,
				// not the previous OS.
				if (touchMacTransformEnable) {
					osType = OSType.MAC;
				} else {
					osType = OSType.Windows;
				}
				// The four OS flags follow the flag, so they are raised with it.
				OSPropertyChanged();
			}
		}
		/// <summary>
		/// Raises all four OS flags and the Mac transform flag together, since they all follow the
		/// one osType field.
		/// </summary>
		public void OSPropertyChanged() {
			NotifyPropertyChanged(touchMacTransformEnableChangeArgs);
			NotifyPropertyChanged(Windows78ChangeArgs);
			NotifyPropertyChanged(MACOSChangeArgs);
			NotifyPropertyChanged(LinuxChangeArgs);
			NotifyPropertyChanged(OtherOSChangeArgs);
		}
		// Settings
		public bool IsWindows78 {
			get {
				return (osType == OSType.Windows);
			}
			// Assigning true selects Windows and clears the Mac transform. False, which a radio
			// button writes when another OS is chosen, leaves the choice as it is.
			set {
				if (!value)
					return;
				osType = OSType.Windows;
				touchMacTransformEnable = false;
				OSPropertyChanged();
			}
		}
		public bool IsMACOS {
			get {
				return (osType == OSType.MAC);
			}
			set {
				if (!value)
					return;
				// Selecting MAC is the only case that turns the transform on.
				osType = OSType.MAC;
				touchMacTransformEnable = true;
				OSPropertyChanged();
			}
		}
		public bool IsLinux {
			get {
				return (osType == OSType.Linux);
			}
			set {
				if (!value)
					return;
				osType = OSType.Linux;
				touchMacTransformEnable = false;
				OSPropertyChanged();
			}
		}
		public bool IsOtherOS {
			get {
				return (osType == OSType.Other);
			}
			set {
				if (!value)
					return;
				osType = OSType.Other;
				touchMacTransformEnable = false;
				OSPropertyChanged();
			}
		}
		/// <summary>
		/// Byte-sized values, one per host system choice.
		/// </summary>
		public enum OSType : byte
		{
			Windows = 0x00,
			MAC = 0x01,
			Linux = 0x02,
			Other = 0x03
		};
		#endregion
	}

}
