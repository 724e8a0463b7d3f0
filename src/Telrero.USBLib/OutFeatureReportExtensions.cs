/*
 * Maps each OutFeatureReport identifier to a byte length with one switch, written as an extension
 * method on the enum. Setup, Reset, ResetCalibration and the two flash calibration ids get 2.
 * Configuration gets 4, SetPowerMode gets 3, the calibration and screen mask reports get 13,
 * TouchModes gets 15, and the rest get 64. A value with no case throws a plain Exception rather
 * than returning a default.
 */
using System;

namespace Telrero.USBLib
{
    public static class OutFeatureReportExtensions
    {

        /// <summary>
        /// The lengths line up with InFeatureReportExtensions.GetLength for ids both enums share.
        /// CalibrationData, CalibrationDataEx and ScreenMask are 13 and TouchModes is 15. The
        /// 64-byte ids, such as Water, match as well, and SetPowerMode's 3 pairs with PowerMode's 3
        /// there. For example, OutFeatureReport.Configuration returns 4.
        /// </summary>
        public static byte GetLength(this OutFeatureReport report)
        {

            switch (report)
            {

                // Configuration is the only 4-byte length.
                case OutFeatureReport.Configuration:
                    {
                        return 4;
                    }
                
                case OutFeatureReport.CalibrationDataEx:
                    {
                        return 13;
                    }

                case OutFeatureReport.CalibrationData:
                    {
                        return 13;
                    }

                case OutFeatureReport.SetPowerMode:
                    {
                        return 3;
                    }

                case OutFeatureReport.ScreenMask:
                    {
                        return 13;
                    }

                // Setup, ReadFlashCalibration, WriteFlashCalibration, ResetCalibration and Reset
                // all share 2; the Reset case sits further down, among the 64-byte ones.
                case OutFeatureReport.Setup:
                    {
                        return 2;
                    }

                case OutFeatureReport.ReadFlashCalibration:
                    {
                        return 2;
                    }

                case OutFeatureReport.WriteFlashCalibration:
                    {
                        return 2;
                    }

                case OutFeatureReport.ResetCalibration:
                    {
                        return 2;
                    }

                case OutFeatureReport.TouchModes:
                    {
                        return 15;
                    }

                case OutFeatureReport.Output:
                    {
                        return 64;
                    }

                case OutFeatureReport.Stylus:
                    {
                        return 64;
                    }
                case OutFeatureReport.RegionsMask:
                     {
                        return 64;
                    }
                case OutFeatureReport.StylusShadows:
                    {
                        return 64;
                    }
                case OutFeatureReport.Water:
                    {
                        return 64;
                    }
                case OutFeatureReport.SubID:
                    {
                        return 64;
                    }
                case OutFeatureReport.ShapeDetect:
                    {
                        return 64;
                    }
                case OutFeatureReport.Serial:
                    {
                        return 64;
                    }
                case OutFeatureReport.TouchTransform:
                    {
                        return 64;
                    }
                case OutFeatureReport.Reset:
                    {
                        return 2;
                    }
                case OutFeatureReport.ComPort:
                    {
                        return 64;
                    }
                case OutFeatureReport.USBMirror:
                    {
                        return 64;
                    }
                case OutFeatureReport.VirtualButtons:
                    {
                        return 64;
                    }
                // Any value outside the 23 named members, such as a raw byte cast to the enum,
                // lands here and throws.
                default:
                    {
                        throw new Exception("Illegal state");
                    }

            }

        }

    }
}
