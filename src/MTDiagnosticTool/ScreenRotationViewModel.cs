/*
 * Offers the four screen orientations as a list for a combo box and tracks the selected entry and
 * its orientation. Choosing an entry through CurrentScreenRotation also updates the stored
 * orientation. Assigning ScreenRotation changes only the orientation and leaves the selected entry
 * as it was. The landscape entry is selected at start.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Cinch;

namespace MTDiagnosticTool
{
	public class ScreenRotationViewModel : PageBaseViewModel
	{
		public ScreenRotationViewModel()
		{
			// The list is assigned through the property, so its notification fires once. The Add
			// calls that follow raise nothing, because List<T> does not notify.
			ScreenRotationList = new List<ScreenRotationMode>();
			ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.Landscape, "landscape"));
			ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.Portrait, "portrait"));
			ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.LandscapeFlipped, "landscape_flipped"));
			ScreenRotationList.Add(new ScreenRotationMode(ScreenOrientation.PortraitFlipped, "portrait_flipped"));
			// The first entry, landscape, is the starting choice. Both fields are written
			// directly, so no notifications are raised here.
			currentScreenRotation = ScreenRotationList[0];
			screenRotation = currentScreenRotation.Orientation;
		}

		#region Variables
		List<ScreenRotationMode> screenRotationList;
		ScreenRotationMode currentScreenRotation;
		ScreenOrientation screenRotation;
		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs screenRotationChangeArgs = ObservableHelper.CreateArgs<ScreenRotationViewModel>(x => x.ScreenRotation);
		static PropertyChangedEventArgs currentScreenRotationChangeArgs = ObservableHelper.CreateArgs<ScreenRotationViewModel>(x => x.CurrentScreenRotation);
		static PropertyChangedEventArgs screenRotationListChangeArgs = ObservableHelper.CreateArgs<ScreenRotationViewModel>(x => x.ScreenRotationList);
		#endregion

		#region Properties
		public ScreenOrientation ScreenRotation
		{
			set
			{
				screenRotation = value;
				// ScrenOrientation
				NotifyPropertyChanged(screenRotationChangeArgs);
			}
			get
			{
				return screenRotation;
			}
		}
		public ScreenRotationMode CurrentScreenRotation
		{
			set
			{
				// Assigning the entry that is already selected leaves both fields unchanged and
				// only re-raises the notification.
				if (value != currentScreenRotation)
				{
					currentScreenRotation = value;
					// The orientation field is written directly, so no ScreenRotation notification
					// is raised for it.
					screenRotation = currentScreenRotation.Orientation;
				}

				// CurrentScreenOrientation 
				NotifyPropertyChanged(currentScreenRotationChangeArgs);
			}
			get
			{
				return currentScreenRotation;
			}
		}
		public List<ScreenRotationMode> ScreenRotationList
		{
			set
			{
				screenRotationList = value;
				// ScrenOrientationList, for combox source.
				NotifyPropertyChanged(screenRotationListChangeArgs);
			}
			get
			{
				return screenRotationList;
			}
		}
		#endregion
	}
}
