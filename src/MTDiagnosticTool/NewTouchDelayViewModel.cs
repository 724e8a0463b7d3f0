/*
 * Holds one new-touch delay value for its page. The setter keeps only values from 0 to 50 and
 * ignores the rest, but it raises the change either way so a bound control re-reads the value that
 * was kept.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;

// Media APIs
using System.Windows;

using Cinch;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
	public class NewTouchDelayViewModel : PageBaseViewModel
	{
		public NewTouchDelayViewModel()
		{
			NewTouchDelay = 0;
		}

		#region Variables
		int newTouchDelay;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs newTouchDelayChangeArgs = ObservableHelper.CreateArgs<NewTouchDelayViewModel>(x => x.NewTouchDelay);
		#endregion

		#region Properties
		public int NewTouchDelay
		{
			get
			{
				return newTouchDelay;
			}
			set
			{
				//boundary condition
				if (value >= 0 && value <= 50) {
					newTouchDelay = value;
				}
				NotifyPropertyChanged(newTouchDelayChangeArgs);
			}
		}
		#endregion
	}
}
