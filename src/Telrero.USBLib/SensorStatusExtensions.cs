/*
 * Describes a SensorStatus as text. Only OK has a case, so UNKNOWN (255) and any other value throw
 * a plain Exception instead of returning a description.
 */
using System;

namespace Telrero.USBLib
{
    public static class SensorStatusExtensions
    {

        public static string GetDescription(this SensorStatus status)
        {
            switch (status)
            {

                case SensorStatus.OK:
                    {
                        return "Ok";
                    }

                default:
                    {
                        throw new Exception("Illegal state");
                    }

            }

        }

    }
}
