/*
 * Holds the touch-reject switch and a minimum and maximum contact area for rejection. Any maximum
 * above 10000 means full screen. It is stored as 10500, with TouchRejectMaxAreaFullScreen set to
 * true. The minimum is limited to 0 to 500, and each area setter pushes the other bound along so
 * that the minimum never exceeds the maximum.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
	public class TouchRejectViewModel : PageBaseViewModel
	{
		public TouchRejectViewModel()
		{
			// 10500 is above 10000, so this takes the full-screen branch and sets the flag as
			// well.
			TouchRejectMaxArea = 10500;
			TouchRejectEnable = false;
			TouchRejectMinArea = 0;
			TouchRejectMaxAreaFullScreen = true;
		}

		#region Variables
		int touchRejectMaxArea;
		int touchRejectMinArea;
		bool touchRejectEnable;
		bool touchRejectMaxAreaFullScreen;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs touchRejectMaxAreaChangeArgs = ObservableHelper.CreateArgs<TouchRejectViewModel>(x => x.TouchRejectMaxArea);
		static PropertyChangedEventArgs touchRejectMinAreaChangeArgs = ObservableHelper.CreateArgs<TouchRejectViewModel>(x => x.TouchRejectMinArea);
		static PropertyChangedEventArgs touchRejectEnableChangeArgs = ObservableHelper.CreateArgs<TouchRejectViewModel>(x => x.TouchRejectEnable);
		static PropertyChangedEventArgs touchRejectMaxAreaFullScreenChangeArgs = ObservableHelper.CreateArgs<TouchRejectViewModel>(x => x.TouchRejectMaxAreaFullScreen);
		#endregion

		#region Properties
		public int TouchRejectMaxArea
		{
			get
			{
				return touchRejectMaxArea;
			}
			set
			{
				// Negative values match neither branch and are ignored.
				if (value >= 0 && value <= 10000)
				{
					touchRejectMaxArea = value;
					// Any in-range maximum turns full screen off.
					TouchRejectMaxAreaFullScreen = false;
				}
				if (value > 10000)
				{
					// For example, 12000 is stored as 10500 with full screen on.
					touchRejectMaxArea = 10500;
					TouchRejectMaxAreaFullScreen = true;
				}
				// change the other when max/min cross event
				if (touchRejectMaxArea < TouchRejectMinArea)
				{
					// For example, with a minimum of 300, setting the maximum to 200 lowers the
					// minimum to 200.
					TouchRejectMinArea = touchRejectMaxArea;
				}
				NotifyPropertyChanged(touchRejectMaxAreaChangeArgs);
			}
		}
		public int TouchRejectMinArea
		{
			get
			{
				return touchRejectMinArea;
			}
			set
			{
				// Negative values are ignored, and values above 500 are stored as 500.
				if (value >= 0 && value <= 500)
				{
					touchRejectMinArea = value;
				}
				if (value > 500)
				{
					touchRejectMinArea = 500;
				}
				// change the other when max/min cross event
				if (touchRejectMinArea > TouchRejectMaxArea)
				{
					// This goes through the maximum setter, which turns full screen off because
					// any minimum is at most 500. For example, with a maximum of 100, setting the
					// minimum to 400 gives a maximum of 400.
					TouchRejectMaxArea = touchRejectMinArea;
				}
				NotifyPropertyChanged(touchRejectMinAreaChangeArgs);
			}
		}
		public bool TouchRejectEnable
		{
			get
			{
				return touchRejectEnable;
			}
			set
			{
				touchRejectEnable = value;
				NotifyPropertyChanged(touchRejectEnableChangeArgs);
			}
		}
		public bool TouchRejectMaxAreaFullScreen
		{
			get
			{
				return touchRejectMaxAreaFullScreen;
			}
			set
			{
				touchRejectMaxAreaFullScreen = value;
				NotifyPropertyChanged(touchRejectMaxAreaFullScreenChangeArgs);
			}
		}
		#endregion
	}
}
