/*
 * Models a camera as an id, an expected LED count fixed at construction, and a dictionary of Led
 * objects keyed by int; LedsReady reports whether the dictionary has reached that count.
 */
using System.Collections.Generic;

namespace Telrero.USBLib
{
    public class Camera
    {
        
        private int id;
        private Dictionary<int, Led> leds;
        private int totalLeds;

        public Camera(int _id, int _totalLeds)
        {
            
            leds = new Dictionary<int,Led>();

            id = _id;

            totalLeds = _totalLeds;
        }

        public int TotalLeds
        {
            get
            {
                return totalLeds;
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

        public Dictionary<int, Led> Leds
        {
            get
            {
                return leds;
            }
            set
            {
                leds = value;
            }
        }

        public bool LedsReady
        {
            get
            {   
                // Uses exact equality, so a dictionary holding more entries than totalLeds also
                // reads false.
                return Leds.Count == totalLeds;
            }
        }

    }
}
