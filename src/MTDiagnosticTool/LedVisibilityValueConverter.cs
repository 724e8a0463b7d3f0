/*
 * Maps an LED status number to one of three shared brushes: light green for Good, mid-grey for the
 * three Bad states, and sky blue for any other status from 0 to 5. Null, or a number outside 0 to
 * 5, gives a transparent brush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Converter for the LED battery display updated new visibility field from the firmware
    /// </summary>
    public class LedVisibilityValueConverter : IValueConverter
    {
        /// <summary>
        /// These brushes are static, so every binding shares the same instances, and a change to
        /// one shows on all LEDs that use it.
        /// </summary>
        public static SolidColorBrush LedFailColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 128, 128));
        public static SolidColorBrush LedNeutralColorBrush = new SolidColorBrush(Colors.SkyBlue);
        public static SolidColorBrush LedOKColorBrush = new SolidColorBrush(Colors.LightGreen);

        /// <summary>
        /// IValueConverter Convert
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return Brushes.Transparent;
            }

            // The number is used only for the range check; the switch below unboxes the original
            // object, so it must be boxed as the enum or its underlying integer type.
            int id = System.Convert.ToInt32(value);
           
            if (id < 0 || id > 5)
            {
                return Brushes.Transparent;
            }

            // Starting from the neutral brush covers the statuses the switch does not name.
            SolidColorBrush retval = LedNeutralColorBrush;
            switch ((LEDVisibilityStatusEx)value)
            {
                case LEDVisibilityStatusEx.Good:
                    { retval = LedOKColorBrush; break; }
                case LEDVisibilityStatusEx.BadVisibility:
                case LEDVisibilityStatusEx.BadHiThreshold:
                case LEDVisibilityStatusEx.BadLoThreshold:
                    { retval = LedFailColorBrush; break; }
                default:
                    break;
            }
            return retval;
        }

        /// <summary>
        /// ConvertBack Not implemented
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
