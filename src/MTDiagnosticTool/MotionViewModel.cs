/*
 * Holds the motion filter size and depth for its wizard page, each accepted only within a fixed
 * range.
 */
using System.ComponentModel;
using Cinch;

namespace MTDiagnosticTool
{
    public class MotionViewModel : PageBaseViewModel
    {
        #region Data

        private static PropertyChangedEventArgs filterSizeChangeArgs = ObservableHelper.CreateArgs<MotionViewModel>(x => x.FilterSize);
        private static PropertyChangedEventArgs filterDepthChangeArgs = ObservableHelper.CreateArgs<MotionViewModel>(x => x.FilterDepth);

        private int filterSize;
        private int filterDepth;

        #endregion

        #region Constructor

        public MotionViewModel()
        {
            // Set through the setters; both defaults lie inside their ranges.
            FilterSize = 10;
            FilterDepth = 20;
        }

        #endregion

        #region Properties

        public int FilterSize
        {
            get { return filterSize; }
            set
            {
                // Values outside 2 to 20 leave the field unchanged, but the notification is raised
                // anyway.
                if ((value >= 2) && (value <= 20))
                    filterSize = value;

                NotifyPropertyChanged(filterSizeChangeArgs);
            }
        }

        public int FilterDepth
        {
            get { return filterDepth; }
            set
            {
                // Depth accepts 5 to 150, ignoring other values while still raising notification.
                if ((value >= 5) && (value <= 150))
                    filterDepth = value;

                NotifyPropertyChanged(filterDepthChangeArgs);
            }
        }

        #endregion
    }
}
