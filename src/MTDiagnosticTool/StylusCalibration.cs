using System;
using System.Collections.Generic;
using System.Linq;
using Telrero.USBLib;


namespace MTDiagnosticTool
{
	public class StylusCalibration
	{   
        public StylusCalibration()
        {
        }

        public void Reset()
        {
            this.state = CalibrationState.Idle;
            stylusSizeMM = 0;
            stylusSizePX = 0;
            stylusSizeMin = 0;
            stylusSizeMax = 0;
            stylusAreaMin = 0;
            stylusAreaMax = 0;
            touchWidthSum = 0;
            touchWidthValueMax = 0;
            weightedAverageSize = 0;
            meanAverageSize = 0;
            this.touchWidthData.Clear();
            touchNum = 0;
            id = 0;
            samplingProgressValue = 0;
            samplingProgressBusy = false;
        }

		const int ERASER_MAX_MAX = 10395; // Max. size recommended for an eraser
		/// <summary>
		/// The limit constants are not referenced by the calculation below; the range comes only
		/// from the multipliers.
		/// </summary>
		const int ERASER_MIN_MAX = 10395; // Eraser min range max allowed to avoid it being too big
		const int STYLUS_MAX_MAX = 491;   // Max. size recommended for a stylus
		const int STYLUS_MIN_MAX = 491;   // Stylus min range max allowed to avoid it being too big
		const int SAMPLES_MIN_NUM = 200;  // Sample size for size calibration
		const int SAMPLES_PROGRESS_MAX_NUM = 200;  // Sample size for progress bar at times progress is behind
		/// <summary>
		/// Because the first 10 moves are dropped and calibration finishes once more than 200 moves
		/// have been seen, at most 191 widths are sampled.
		/// </summary>
		const int SAMPLES_FRONT_DROP_NUM = 10; // No of samples to drop from start of calibration stylus down for unwanted touches

		private const double STYLUS_RANGE_MULTIPLIER_MAX =  1.3;
		private const double STYLUS_RANGE_MULTIPLIER_MIN =   0.0;

		private const double ERASER_RANGE_MULTIPLIER_MAX = 1.2;
		private const double ERASER_RANGE_MULTIPLIER_MIN = 0.8;

		public List<double> touchWidthData = new List<double>();

		public double stylusSizeMM; // average stylus size in millimeter
		public double stylusSizePX; // average stylus size in pixels
		public double stylusSizeMin;
		public double stylusSizeMax;
		public double stylusAreaMin;
		public double stylusAreaMax;
		public double samplingProgressValue = 0.0;
		public bool samplingProgressBusy = false;
		public double touchWidthSum;     // sum of sizing bytes
		public double touchWidthValueMax;// maximum stylus size seen during calibration
		public double weightedAverageSize;
		public double meanAverageSize;
		public int touchNum;             // no of stylus down/move/up events
		public int id;                   // registers a stylus as unique

		private StylusCalibrationPopup view;
		private StylusMode mode;
		private CalibrationState state;

		public StylusCalibrationPopup View
		{
			get { return view; }
			set{ view = value; }
		}

		public StylusMode Mode
		{
			get { return mode; }
			set { mode = value; }
		}

		public bool Done
		{
			get { return state == CalibrationState.Done; }
			// The setters do nothing, so state changes only through Reset and the stylus events.
			set {}
		}

		public bool Ready
		{
			// This relies on the enum order: any state declared at or after Ready, including Done,
			// counts as ready.
			get { return state >= CalibrationState.Ready; }
			set {}
		}

		public void StylusDown(int id)
		{
			this.id = id;
			state = CalibrationState.Running;
			samplingProgressBusy = true;
		}

		public void StylusMove(int width, int id)
		{
			touchNum++;

			// touchNum counts every move, including dropped ones, and the id argument is not
			// checked, so moves from any touch count toward the total.
			if(touchNum > SAMPLES_FRONT_DROP_NUM)  // Disregard beginning samples
			{
				touchWidthSum += width;
				touchWidthData.Add(width);

				if(width > touchWidthValueMax)   // Store new stylus max size only
				{
					touchWidthValueMax = width;
				}
			}

			// Once Done, each further move adds its width and calls SetStylusSizes again, which
			// recomputes the sizes from the updated maximum.
			if(touchNum > SAMPLES_MIN_NUM) // Stylus calibrated when min. sample threshold reached
			{
				state = CalibrationState.Done;
				samplingProgressBusy = false;
				SetStylusSizes();
			}
		}

		private double ConvertAreaToDiameter(double area)
		{
			return Math.Round((Math.Sqrt(area / Math.PI)*2), 1);
		}

		private double ConvertDiameterToArea(double diameter)
		{
			var area = Math.PI * (diameter * diameter) / 4;
			// The value is cast to int and then returned as a double, so any fractional area is
			// lost.
			return (int)area;
		}

		private double GetMedian()
		{
			// This sorts touchWidthData in place, which changes the order that GetWeightedAverage
			// weights by.
			touchWidthData.Sort();
			int count = touchWidthData.Count();
			if(count == 0)
				return 0;

			int index = count/2;
			// For an even count this is the average of the two middle values. For example, widths
			// 2, 4, 6 and 8 give (4 + 6) / 2 = 5.
			double medianValue = (count % 2 != 0) ? touchWidthData[index] : (touchWidthData[index] + touchWidthData[index-1])/2;
			return medianValue;
		}

		private double GetWeightedAverage()
		{
			double numerator = 0.0;
			double weight;
			double total_weight = 0.0;
			int index = 1;
			int size = touchWidthData.Count();
			if(size == 0)
				return 0;

			foreach(double val in touchWidthData)
			{
				// Later samples weigh more, with weights from 1/n up to n/n. For example, samples
				// 10 and 20 get weights 0.5 and 1, giving (5 + 20) / 1.5 ≈ 16.7.
				weight = (double)index/ (double)size;
				numerator += val * weight;
				total_weight += weight;
				index++;
			}
			return (numerator / total_weight);
		}

		/// <summary>
		/// The size is taken from the largest width seen, not from the median or the weighted
		/// average. For an eraser with a maximum of 10, the range is 8 to 12 and the areas are 50
		/// and 113, each truncated. For a stylus the minimum is always 0.
		/// </summary>
		private void SetStylusSizes()
		{
			stylusSizeMM = touchWidthValueMax;

			if (mode == StylusMode.Draw)
			{
				stylusSizeMin = 0;
				stylusSizeMax = stylusSizeMM * STYLUS_RANGE_MULTIPLIER_MAX;
			}
			else
			{
				stylusSizeMin = stylusSizeMM * ERASER_RANGE_MULTIPLIER_MIN;
				stylusSizeMax = stylusSizeMM * ERASER_RANGE_MULTIPLIER_MAX;
			}
			// This requires View to be set before calibration finishes, or it throws.
			stylusSizePX = view.MillimetersToPixels(stylusSizeMM);
			stylusAreaMin = ConvertDiameterToArea(stylusSizeMin);
			stylusAreaMax = ConvertDiameterToArea(stylusSizeMax);
		}

		private void DebugSizes()
		{
			double diameter = ConvertAreaToDiameter(this.stylusAreaMin);
			diameter = ConvertAreaToDiameter(this.stylusAreaMax);
		}

		public void StylusUp(int id)
		{
			// Only the lift of the touch that started calibration can finish it, and only from the
			// Ready state. StylusDown sets Running, which this never promotes.
			if (id != this.id) 
				return;

			if (state == CalibrationState.Ready)
			{
				state = CalibrationState.Done;
				samplingProgressBusy = false;
				SetStylusSizes();
			}
		}
	}
}
