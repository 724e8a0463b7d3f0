/*
 * Holds one USB boot delay for its page. Only values from 0 to 10 are kept and others are ignored.
 * The change is raised regardless, and the constructor starts the value at 0 through the setter.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
	public class USBBootDelayViewModel : PageBaseViewModel
	{
		public USBBootDelayViewModel()
		{
			UsbBootDelay = 0;
		}

		#region Variables
		int usbBootDelay;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs usbBootDelayChangeArgs = ObservableHelper.CreateArgs<USBBootDelayViewModel>(x => x.UsbBootDelay);
		#endregion

		#region Properties
		public int UsbBootDelay
		{
			get
			{
				return usbBootDelay;
			}
			set
			{
				//boundary condition
				if (value >= 0 && value <= 10)
				{
					usbBootDelay = value;
				}
				NotifyPropertyChanged(usbBootDelayChangeArgs);
			}
		}
		#endregion
	}
}
