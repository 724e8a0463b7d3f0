/*
 * Holds three shadow thresholds for their page, each with its own accepted range: separation 5 to
 * 25, maximum 20 to 95 and minimum 2 to 10. A value outside its range is ignored. The change is
 * still raised, so a bound control re-reads the value that was kept.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
	public class ShadowViewModel : PageBaseViewModel
	{
		public ShadowViewModel()
		{
			// Each default is the lowest value its setter accepts. If any of them were below its
			// range, the field would stay at 0.
			SeparationThreshold = 5;
			MaximumShadow = 20;
			MinimumShadow = 2;
		}

		#region Variables
		int separationThreshold;
		int maximumShadow;
		int minimumShadow;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs separationThresholdChangeArgs = ObservableHelper.CreateArgs<ShadowViewModel>(x => x.SeparationThreshold);
		static PropertyChangedEventArgs maximumShadowChangeArgs = ObservableHelper.CreateArgs<ShadowViewModel>(x => x.MaximumShadow);
		static PropertyChangedEventArgs minimumShadowChangeArgs = ObservableHelper.CreateArgs<ShadowViewModel>(x => x.MinimumShadow);
		#endregion

		#region Properties
		public int SeparationThreshold
		{
			get
			{
				return separationThreshold;
			}
			set
			{
				//boundary condition
				if (value >= 5 && value <= 25)
				{
					separationThreshold = value;
				}
				NotifyPropertyChanged(separationThresholdChangeArgs);
			}
		}
		public int MaximumShadow
		{
			get
			{
				return maximumShadow;
			}
			set
			{
				//boundary condition
				if (value >= 20 && value <= 95)
				{
					maximumShadow = value;
				}
				NotifyPropertyChanged(maximumShadowChangeArgs);
			}
		}
		public int MinimumShadow
		{
			get
			{
				return minimumShadow;
			}
			set
			{
				//boundary condition
				if (value >= 2 && value <= 10)
				{
					minimumShadow = value;
				}
				NotifyPropertyChanged(minimumShadowChangeArgs);
			}
		}
		#endregion
	}
}
