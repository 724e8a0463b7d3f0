/*
 * Builds a two-level failure tree from observable dictionaries. A sensor bar holds its failed
 * cameras keyed by int, and each camera holds its failed LED entries keyed by int. Both
 * dictionaries start empty and can be replaced whole through their setters.
 */
namespace MTDiagnosticTool
{
    using Telrero.USBLib;
    using Cinch;

    public class FailedSensorbars {

        private SensorBar sensorBar;

        public SensorBar SensorBar {
            get { return sensorBar; }
            set { sensorBar = value; }
        }

         public ObservableDictionary<int, FailedCameras> FailedCameras {
            get { return failedCameras; }
            set { failedCameras = value; }
        }
         ObservableDictionary<int, FailedCameras> failedCameras = new ObservableDictionary<int, FailedCameras>();

    }

    public class FailedCameras {

        private Camera camera;
        public Camera Camera {
            get { return camera; }
            set { camera = value; }
        }

         public ObservableDictionary<int, FailedLEDS> FailedLEDS {
            get { return failedLEDS; }
            set { failedLEDS = value; }
        }
         ObservableDictionary<int, FailedLEDS> failedLEDS = new ObservableDictionary<int, FailedLEDS>();
    }
}
