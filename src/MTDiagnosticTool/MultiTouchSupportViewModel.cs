/*
 * Keeps the per-interface data and pipe flags for the USB page and compares them with a
 * SettingsModel to decide whether the pipe setup has changed. The six flag properties only store
 * their values and raise no notifications. MultiTouchEnabled and UsbPipesDirty do raise
 * notifications. MultiTouchEnabled also writes the Windows touch pipe flag, so the checkbox and
 * that flag move together. ResolveUsbPipesDirty recomputes the dirty flag from the settings and
 * then makes MultiTouchEnabled follow the pipe flag again.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

// Media APIs
using System.Windows;

using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
	/// <summary>
	/// View model for the USB interface page. It holds a data flag and a pipe flag for each of the
	/// Windows touch, Telrero touch and mouse interfaces.
	/// </summary>
	public class MultiTouchSupportViewModel : PageBaseViewModel
	{
		public MultiTouchSupportViewModel()
		{
			// Every interface starts enabled. usbPipesDirty keeps its default of false.
			multiTouchEnabled = true;
			touchWindowsEnableData = true;
			touchWindowsEnablePipe = true;
			touchTelreroEnableData = true;
			touchTelreroEnablePipe = true;
			mouseEnableData = true;
			mouseEnablePipe = true;
		}

		#region Variables
		bool multiTouchEnabled;
		bool usbPipesDirty;
		bool touchWindowsEnableData;
		bool touchWindowsEnablePipe;
		bool touchTelreroEnableData;
		bool touchTelreroEnablePipe;
		bool mouseEnableData;
		bool mouseEnablePipe;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs multiTouchChangeArgs = ObservableHelper.CreateArgs<MultiTouchSupportViewModel>(x => x.MultiTouchEnabled);
		static PropertyChangedEventArgs usbPipesDirtyChangeArgs = ObservableHelper.CreateArgs<MultiTouchSupportViewModel>(x => x.UsbPipesDirty);
		#endregion

		#region Properties
		/// <summary>
		/// None of these six setters raises a change notification, so a UI bound to them is not
		/// told about writes made in code.
		/// </summary>
		public bool TouchWindowsEnableData
		{
			get
			{
				return touchWindowsEnableData;
			}
			set
			{
				touchWindowsEnableData = value;
			}
		}
		public bool TouchWindowsEnablePipe
		{
			get
			{
				return touchWindowsEnablePipe;
			}
			set
			{
				touchWindowsEnablePipe = value;
			}
		}
		public bool TouchTelreroEnableData
		{
			get
			{
				return touchTelreroEnableData;
			}
			set
			{
				touchTelreroEnableData = value;
			}
		}
		public bool TouchTelreroEnablePipe
		{
			get
			{
				return touchTelreroEnablePipe;
			}
			set
			{
				touchTelreroEnablePipe = value;
			}
		}
		public bool MouseEnableData
		{
			get
			{
				return mouseEnableData;
			}
			set
			{
				mouseEnableData = value;
			}
		}
		public bool MouseEnablePipe
		{
			get
			{
				return mouseEnablePipe;
			}
			set
			{
				mouseEnablePipe = value;
			}
		}
		/// <summary>
		/// Enable the windows touch pipe, while pressing "MultiTouch supported" 
		/// </summary>
		public bool MultiTouchEnabled
		{
			get
			{
				return multiTouchEnabled;
			}
			set
			{
				multiTouchEnabled = value;
				// Only the field is written here, so TouchWindowsEnablePipe returns the new value
				// without raising anything. The dirty flag is set even when the value does not
				// change, and only MultiTouchEnabled is raised, not UsbPipesDirty.
				touchWindowsEnablePipe = value;
				usbPipesDirty = true;
				NotifyPropertyChanged(multiTouchChangeArgs);
			}
		}
		public bool UsbPipesDirty
		{
			get
			{
				return usbPipesDirty;
			}
			set
			{
				usbPipesDirty = value;
				NotifyPropertyChanged(usbPipesDirtyChangeArgs);
			}
		}

		/// <summary>
		/// The dirty flag is true exactly when at least one of the six flags differs from the
		/// matching value in settings. It is assigned through UsbPipesDirty, so a bound control is
		/// told either way.
		/// </summary>
		public void ResolveUsbPipesDirty(SettingsModel settings)
		{
			// if any one property change
			if (TouchWindowsEnableData != settings.TouchWindowsEnableData
				|| TouchWindowsEnablePipe != settings.TouchWindowsEnablePipe
				|| TouchTelreroEnableData != settings.TouchTelreroEnableData
				|| TouchTelreroEnablePipe != settings.TouchTelreroEnablePipe
				|| MouseEnableData != settings.MouseEnableData
				|| MouseEnablePipe != settings.MouseEnablePipe) {
				UsbPipesDirty = true;
			} else {
				UsbPipesDirty = false;
			}
			// force sync "MultiTouch" mode at last 
			multiTouchEnabled = touchWindowsEnablePipe;
			// The field is written directly so that the MultiTouchEnabled setter, which would mark
			// the pipes dirty again, is bypassed. The notification makes the checkbox show the
			// current Windows touch pipe flag.
			NotifyPropertyChanged(multiTouchChangeArgs);
		}
		#endregion
	}
}
