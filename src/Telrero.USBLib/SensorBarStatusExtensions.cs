/*
 * Maps each SensorBarStatus to short display text with one switch; all ten named states have a
 * case, and the calibration states read as "Optimization". A value outside the enum throws a plain
 * Exception, such as a SensorBar.Status byte above 9 cast to SensorBarStatus.
 */
using System;

namespace Telrero.USBLib
{
    public static class SensorBarStatusExtensions
    {

        /// <summary>
        /// For example, (SensorBarStatus)6 is CalibrationDone and returns "Optimization done"; a
        /// new enum member needs a case here, or this method throws for it.
        /// </summary>
        public static string GetShortDescription(this SensorBarStatus status)
        {

            switch (status)
            {

                case SensorBarStatus.Unconfigured:
                    {
                        return "Not configured";
                    }

                case SensorBarStatus.Configured:
                    {
                        return "Configured";
                    }

                case SensorBarStatus.TanCalculate:
                    {
                        return "Calculating Tan";
                    }

                case SensorBarStatus.CalibrationInit:
                    {
                        return "Optimization initialized";
                    }

                case SensorBarStatus.CalibrationStart:
                    {
                        return "Optimization started";
                    }

                case SensorBarStatus.CalibrationPost:
                    {
                        return "Optimization post";
                    }

                case SensorBarStatus.CalibrationDone:
                    {
                        return "Optimization done";
                    }

                case SensorBarStatus.NoCommunication:
                    {
                        return "No communication";
                    }

                case SensorBarStatus.DFUMode:
                    {
                        return "Device Firmware Upgrade Mode";
                    }

                case SensorBarStatus.CalibrationTimeout:
                    {
                       return "Optimization timed out"; 
                    }

                default:
                    {
                        throw new Exception("Illegal state");
                    }
            }
        }
    }
}
