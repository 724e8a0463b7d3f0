/*
 * Holds the mouse dead band for its wizard page as a bounded integer and exposes it both directly
 * and as a radius of twice that value. Writing either form updates the same field and raises
 * notification for both.
 */
using System.ComponentModel;
using Cinch;

namespace MTDiagnosticTool
{
    public class DeadBandViewModel : PageBaseViewModel
    {
        #region Constants

        private const int DEADBAND_MULTIPLIER = 10;

        #endregion

        #region Data

        private static PropertyChangedEventArgs mouseDeadBandChangeArgs = ObservableHelper.CreateArgs<DeadBandViewModel>(x => x.MouseDeadBand);
        private static PropertyChangedEventArgs mouseDeadBandRadiusChangeArgs = ObservableHelper.CreateArgs<DeadBandViewModel>(x => x.MouseDeadBandRadius);

        private int mouseDeadBand;
        
        #endregion

        #region Constructor

        public DeadBandViewModel()
        {
            // Starts at 10, the same value DeadbandMultiplier reports.
            mouseDeadBand = DEADBAND_MULTIPLIER;
        }

        #endregion

        #region Properties

        public int DeadbandMultiplier
        {
            get { return DEADBAND_MULTIPLIER; }
        }

        public int MouseDeadBand
        {
            get { return mouseDeadBand; }
            set
            {
                // Values outside 0 to 25 are dropped, yet both notifications still fire, so
                // bindings read back the kept value.
                if ((value >= 0) && (value <= 25))
                    mouseDeadBand = value;

                NotifyPropertyChanged(mouseDeadBandChangeArgs);
                NotifyPropertyChanged(mouseDeadBandRadiusChangeArgs);
            }
        }

        public int MouseDeadBandRadius
        {
            // Radius input of 0 to 50 maps back by integer division: setting 7 stores 3, and the
            // radius then reads 6.
            get { return (mouseDeadBand * 2); }
            set
            {
                if ((value >= 0) && (value <= 50))
                    mouseDeadBand = value / 2;

                NotifyPropertyChanged(mouseDeadBandChangeArgs);
                NotifyPropertyChanged(mouseDeadBandRadiusChangeArgs);
            }
        }
        #endregion
    }
}
