/*
 * Maps each InFeatureReport identifier to a byte length with a single switch, written as an
 * extension method on the enum. The lengths come in five sizes: 3, 9, 13, 15 and 64. Any
 * identifier without a case throws a plain Exception, including an integer cast to the enum that
 * matches no member.
 */
using System;
using Telrero.USBLib;

namespace Telrero.USBLib
{
    public static class InFeatureReportExtensions
    {

        /// <summary>
        /// For example, InFeatureReport.PowerMode returns 3 and InFeatureReport.Water returns 64.
        /// There is no fallback length, so callers must pass one of the listed members.
        /// </summary>
        public static byte GetLength(this InFeatureReport report)
        {

            switch (report)
            {

                case InFeatureReport.Revision_Number:
                    {
                        // Revision_Number is the only report with a 9-byte length.
                        return 9;
                    }

                case InFeatureReport.CalibrationData:
                    {
                        return 13;
                    }

                case InFeatureReport.CalibrationDataEx:
                    {
                        return 13;
                    }

                case InFeatureReport.PowerMode:
                    {
                        return 3;
                    }

                case InFeatureReport.ScreenMask:
                    {
                        return 13;
                    }

                case InFeatureReport.MaxContacts:
                    {
                        return 3;
                    }

                // TouchModes is the only report with a 15-byte length.
                case InFeatureReport.TouchModes:
                    {
                        return 15;
                    }

                case InFeatureReport.TouchTransform:
                    {
                        return 64;
                    }

                case InFeatureReport.RegionsMask:
                    {
                        return 64;
                    }
                case InFeatureReport.Water:
                    {
                        return 64;
                    }
                case InFeatureReport.StylusShadows:
                    {
                        return 64;
                    }
                case InFeatureReport.Input:
                    {
                        return 64;
                    }
                case InFeatureReport.ComPort:
                    {
                        return 64;
                    }
                case InFeatureReport.USBMirror:
                    {
                        return 64;
                    }
                case InFeatureReport.VirtualButtons:
                    {
                        return 64;
                    }

                // Reached for any value outside the listed cases, such as (InFeatureReport)1; the
                // exception message does not include the report value.
                default:
                    {
                        throw new Exception("Illegal state");
                    }

            }

        }

    }
}
