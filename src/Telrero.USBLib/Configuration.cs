/*
 * Holds a device configuration: grid and LED counts, camera counts, sensor and LED bar lists,
 * power mode and descriptive strings. Each value sits behind a plain get/set property with no
 * validation. GetCameraById walks SensorBars in list order and hands the lookup to each bar, so
 * the first bar holding a matching camera id wins. Both lists start empty and power mode starts at
 * Active. Every other field keeps its default, zero or null, until it is set.
 */
using System.Collections.Generic;

namespace Telrero.USBLib
{
    public class Configuration
    {

        private int rows;
        private int columns;
        private int verticalLeds;
        private int horizontalLeds;
        private int cornerLeds;
        private int camerasPerSensorBar;
        private int activeCameras;
        /// <summary>
        /// These start as empty lists, so GetCameraById can iterate before any bars are added; the
        /// setters can replace the lists with any reference given.
        /// </summary>
        private List<SensorBar> sensorBars = new List<SensorBar>();
        private List<LedBar> ledBars = new List<LedBar>();
        /// <summary>
        /// Starts at Active rather than the enum's zero value, NotAvailable.
        /// </summary>
        private DevicePowerMode powerMode = DevicePowerMode.Active;
        private string revisionNumber;
        private string product;
        private string mediaName;

        public string MediaName 
        {
            get
            {
                return mediaName;
            }
            set 
            {
                mediaName = value;
            }
        }

        public string Product
        {
            get
            {
                return product;
            }
            set
            {
                product = value;
            }
        }

        public string RevisionNumber
        {
            get
            {
                return revisionNumber;
            }
            set
            {
                revisionNumber = value;
            }
        }

        public DevicePowerMode PowerMode
        {
            get
            {
                return powerMode;
            }
            set
            {
                powerMode = value;
            }
        }

        public int ActiveCameras
        {
            get
            {
                return activeCameras;
            }
            set
            {
                activeCameras = value;
            }
        }

        public int CamerasPerSensorBar
        {
            get
            {
                return camerasPerSensorBar;
            }
            set
            {
                camerasPerSensorBar = value;
            }
        }

        public int CornerLeds
        {
            get
            {
                return cornerLeds;
            }
            set
            {
                cornerLeds = value;
            }
        }

        public int VerticalLeds
        {
            get
            {
                return verticalLeds;
            }
            set
            {
                verticalLeds = value;
            }
        }

        public int HorizontalLeds
        {
            get
            {
                return horizontalLeds;
            }
            set
            {
                horizontalLeds = value;
            }
        }

        public int Rows
        {
            get
            {
                return rows;
            }
            set
            {
                rows = value;
            }
        }

        public int Columns
        {
            get
            {
                return columns;
            }
            set
            {
                columns = value;
            }
        }

        public List<SensorBar> SensorBars
        {
            get
            {
                return sensorBars;
            }
            set
            {
                sensorBars = value;
            }
        }

        public List<LedBar> LedBars
        {
            get
            {
                return ledBars;
            }
            set
            {
                ledBars = value;
            }
        }

        /// <summary>
        /// Returns null when no bar has a camera with this id, including when SensorBars is empty.
        /// If ids repeat across bars, the earliest bar in the list decides: with bar A holding
        /// cameras 1 and 2 and bar B holding camera 2, id 2 returns A's camera.
        /// </summary>
        public Camera GetCameraById(int id)
        {
            Camera camera = null;
            foreach (SensorBar sensorBar in this.SensorBars)
            {
                // Each bar returns null on a miss, which moves the loop on to the next bar.
                camera = sensorBar.GetCameraById(id);
                if (camera != null)
                {
                    return camera;
                }
            }
            return null;
        }

    }
}
