/*
 * Represents a sensor bar with an id, a status byte, a two-part revision and a list of Camera
 * objects. RevisionNumber converts between the two revision bytes and "major.minor" text, padding
 * the minor part to two digits. The camera list starts empty and has no setter, so it changes only
 * through the List that Cameras returns. GetCameraById scans that list.
 */
using System.Collections.Generic;
using System;

namespace Telrero.USBLib
{
    public class SensorBar
    {

        private int id;
        private byte majorRevisionNumber;
        private byte minorRevisionNumber;
        private List<Camera> cameras = new List<Camera>();
        private byte status;

        public SensorBar()
        {
            id = 0
;        }

        public SensorBar(int _id)
        {
            id = _id;
        }

        public byte Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
            }
        }

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string RevisionNumber
        {
            get
            {
                // For example, major 1 and minor 5 give "1.05". The {1,2} alignment has no visible
                // effect, because PadLeft already makes the minor part at least two characters
                // wide.
                return string.Format("{0}.{1,2}", this.MajorRevisionNumber, this.MinorRevisionNumber.ToString().PadLeft(2, '0'));
            }
            // Only the first two dot-separated parts are read, so "2.07.3" sets 2 and 7. Null,
            // empty input, input without a dot, or an empty part leaves both bytes unchanged.
            // Convert.ToByte throws FormatException for non-digits and OverflowException above
            // 255. If only the minor part fails, the major has already been assigned.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    string[] numbers;
                    numbers = value.Split('.');
                    if (numbers.Length > 1 && !string.IsNullOrEmpty(numbers[0]) && !string.IsNullOrEmpty(numbers[1]))
                    {
                        this.MajorRevisionNumber = Convert.ToByte(numbers[0]);
                        this.MinorRevisionNumber = Convert.ToByte(numbers[1]);
                    }
                }
            }
        }

        public byte MajorRevisionNumber
        {
            get
            {
                return majorRevisionNumber;
            }
            set
            {
                majorRevisionNumber = value;
            }
        }

        public byte MinorRevisionNumber
        {
            get
            {
                return minorRevisionNumber;
            }
            set
            {
                minorRevisionNumber = value;
            }
        }

        public List<Camera> Cameras
        {
            get
            {
                return cameras;
            }
        }

        /// <summary>
        /// Returns the first camera in list order whose Id matches, or null if none does.
        /// </summary>
        public Camera GetCameraById(int id)
        {
            foreach (Camera camera in this.Cameras)
            {
                if (id == camera.Id)
                {
                    return camera;
                }
            }
            return null;
        }

    }
}
