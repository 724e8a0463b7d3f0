/*
 * Holds the stylus and eraser on/off switches and a minimum and maximum contact area for each,
 * every area limited to 0 to 4095. Each area setter keeps its minimum no greater than its maximum.
 * When a new value crosses the other bound, that bound is moved to the same value through its own
 * setter. In that setter the strict comparison then finds both bounds equal, so the chain stops
 * after one step.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

using Cinch;

namespace MTDiagnosticTool
{
	public class StylusViewModel : PageBaseViewModel
	{
		public StylusViewModel() 
		{
			StylusEnabled = true;
			EraserEnabled = true;
			// Each maximum is assigned before its minimum, so the minimums land within the
			// maximums already in place.
			StylusMaxArea = 40;
			StylusMinArea = 0;
			EraserMaxArea = 500;
			EraserMinArea = 200;
		}

		#region Variables
		bool stylusEnabled;
		bool eraserEnabled;
		int stylusMaxArea;
		int stylusMinArea;
		int eraserMaxArea;
		int eraserMinArea;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs stylusMaxAreaChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.StylusMaxArea);
		static PropertyChangedEventArgs eraserMinAreaChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.EraserMinArea);
		static PropertyChangedEventArgs eraserMaxAreaChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.EraserMaxArea);
		static PropertyChangedEventArgs stylusMinAreaChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.StylusMinArea);
		static PropertyChangedEventArgs stylusEnabledChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.StylusEnabled);
		static PropertyChangedEventArgs eraserEnabledChangeArgs = ObservableHelper.CreateArgs<StylusViewModel>(x => x.EraserEnabled);
		#endregion

		#region Properties
		public int StylusMaxArea
		{
			get
			{
				return stylusMaxArea;
			}
			set
			{
				// Values outside 0 to 4095 are ignored. The cross check below still runs, but it
				// finds nothing to do because the bounds already held.
				if (value >= 0 && value <= 4095)
				{
					stylusMaxArea = value;
				}
				// change the other when max/min cross event
				if (stylusMaxArea < StylusMinArea)
				{
					// For example, with a minimum of 30, setting the maximum to 20 lowers the
					// minimum to 20.
					StylusMinArea = stylusMaxArea;
				}
				NotifyPropertyChanged(stylusMaxAreaChangeArgs);
			}
		}
		public int EraserMinArea
		{
			get
			{
				return eraserMinArea;
			}
			set
			{
				if (value >= 0 && value <= 4095)
				{
					eraserMinArea = value;
				}
				// change the other when max/min cross event
				if (eraserMinArea > EraserMaxArea)
				{
					// For example, with a maximum of 500, setting the minimum to 600 raises the
					// maximum to 600.
					EraserMaxArea = eraserMinArea;
				}
				NotifyPropertyChanged(eraserMinAreaChangeArgs);
			}
		}
		public int EraserMaxArea
		{
			get
			{
				return eraserMaxArea;
			}
			set
			{
				if (value >= 0 && value <= 4095)
				{
					eraserMaxArea = value;
				}
				// change the other when max/min cross event
				if (eraserMaxArea < EraserMinArea)
				{
					// For example, with a minimum of 200, setting the maximum to 150 lowers the
					// minimum to 150.
					EraserMinArea = eraserMaxArea;
				}
				NotifyPropertyChanged(eraserMaxAreaChangeArgs);
			}
		}
		public int StylusMinArea
		{
			get
			{
				return stylusMinArea;
			}
			set
			{
				if (value >= 0 && value <= 4095)
				{
					stylusMinArea = value;
				}
				// change the other when max/min cross event
				if (stylusMinArea > StylusMaxArea)
				{
					// For example, with a maximum of 40, setting the minimum to 60 raises the
					// maximum to 60.
					StylusMaxArea = stylusMinArea;
				}
				NotifyPropertyChanged(stylusMinAreaChangeArgs);
			}
		}
		public bool StylusEnabled
		{
			get
			{
				return stylusEnabled;
			}
			set
			{
				stylusEnabled = value;
				NotifyPropertyChanged(stylusEnabledChangeArgs);
			}
		}
		public bool EraserEnabled
		{
			get
			{
				return eraserEnabled;
			}
			set
			{
				eraserEnabled = value;
				NotifyPropertyChanged(eraserEnabledChangeArgs);
			}
		}
		#endregion
	}
}
