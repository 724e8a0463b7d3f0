/*
 * Holds one LED's latest reading for one camera and turns it into a short display text and an
 * extended status. Update copies a reading into the held Led and resets Status from the reading's
 * own status. It then picks Message: "OK" for a good reading, "--" for a neutral, skipped or
 * unknown one, and for a bad one the threshold deviation from GetFailedErrorPercent. That method
 * may also narrow Status to a high- or low-threshold failure.
 */
using Telrero.USBLib;
using System;
using System.Linq;

namespace MTDiagnosticTool
{
   public class FailedLEDS
    {
        private string message;
        private Led led;
        /// <summary>
        /// Extended status; it reads BadVisibility until the first Update overwrites it.
        /// </summary>
        LEDVisibilityStatusEx status = LEDVisibilityStatusEx.BadVisibility;

        int camId;


        /// <summary>
        /// The parameterless form starts as a passing entry ("OK") for camera 0.
        /// </summary>
        public FailedLEDS()
        {
            Led = new Led(0, 0, true, LEDVisibilityStatus.Neutral);
            Message = "OK";
            camId = 0;
        }

        /// <summary>
        /// Per-camera entries start at "??" until their first Update gives them a real message.
        /// </summary>
        public FailedLEDS(int camId)
        {
            Led = new Led(0, 0, true, LEDVisibilityStatus.Neutral);
            Message = "??";
            this.camId = camId;
        }

        /// <summary>
        /// Gives the distance of Value past the threshold it crossed as a signed whole percent,
        /// truncated toward zero: Value 120 with Max 100 gives "20%", and Value 80 with Min 100
        /// gives "-20%". It gives "NV" when the LED is not visible or a bound is missing.
        /// </summary>
        string GetFailedErrorPercent()
        {
            int errorValue = 0;
            string err = "NV";

            if (!(led.Visibility && led.Min != null && led.Max != null))
            {
                return err;
            }
            
            // The high threshold is checked before the low one; a value inside the band leaves
            // errorValue at 0, giving "00%".
            if (led.Value >= led.Max)
            {
                // A zero bound would divide by zero, so this case also gives "NV".
                if (led.Max == 0)
                {
                    return err;
                }

                errorValue = (int)(((double)(led.Value - led.Max) / (double)led.Max) * 100);

                status = LEDVisibilityStatusEx.BadHiThreshold;
            }
            else
            {
                if (led.Value <= led.Min)
                {
                    if (led.Min == 0)
                    {
                        return err;
                    }

                    errorValue = (int)(((double)(led.Value - led.Min) / (double)led.Min) * 100);

                    status = LEDVisibilityStatusEx.BadLoThreshold;
                }
            }

           err = String.Format("{0:D2}%", errorValue);
            return err;


        }

        /// <summary>
        /// Copies each field into the Led already held instead of keeping the argument, so later
        /// changes to the argument do not reach this entry.
        /// </summary>
        public void Update(Led led)
        {
            Led.Id  = led.Id;
            Led.Min = led.Min;
            Led.Max = led.Max;
            Led.Value = led.Value;
            Led.Visibility = led.Visibility;
            Led.Status = led.Status;
            Led.StatusDescription = led.StatusDescription;
            // Status is reset from the LED status first; GetFailedErrorPercent may then refine it
            // to BadHiThreshold or BadLoThreshold.
            status = (LEDVisibilityStatusEx)Led.Status;

            // Only Bad computes a percentage; every other status gets a fixed text.
            switch (Led.Status)
            {
                case LEDVisibilityStatus.Good:
                    Message = "OK";
                    break;
                case LEDVisibilityStatus.Neutral:
                case LEDVisibilityStatus.Skipped:
                    Message = "--";
                    break;
                case LEDVisibilityStatus.Bad:
                    Message = GetFailedErrorPercent();
                    break;
                default:
                    Message = "--";
                    break;
            }

            


        }

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        public LEDVisibilityStatusEx Status
        {
            get { return status; }
            set { status = value; }
        }

        public Led Led
        {
            get { return led; }
            set { led = value; }
        }

        /// <summary>
        /// True only while the held reading's status is Bad.
        /// </summary>
        public bool Failed {
            get {
                return led.Status == LEDVisibilityStatus.Bad;
            }
            set {
            
            }
        }





    }







}
