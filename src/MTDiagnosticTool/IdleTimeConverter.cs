/*
 * Formats an integer count of seconds as hours:minutes:seconds text, with the converter parameter
 * choosing the output. "Idle" gives the time, or "Never" for zero; "IdleMin" gives empty text;
 * anything else leaves the target unchanged.
 */
using System;
using System.Windows.Data;

namespace MTDiagnosticTool
{
    class IdleTimeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return Binding.DoNothing;

            string str = "";

            switch ((string)parameter)
            {
                case "Idle":
                    {
                        // The value must be a boxed int, or this cast throws.
                        str = ConvertIntToTime((int)value);
                        if ((int)value == 0)
                            str = "Never";
                        break;
                    }
                case "IdleMin":
                    {
                        return "";
                    }
                default:
                    return Binding.DoNothing;
            }

            return str;
        }

        string ConvertIntToTime(int time)
        {
            int second = time % 60;
            int minute = (time / 60) % 60;
            int hour = time / 3600;

            // Hours are padded to width two with a space and are not capped, while minutes and
            // seconds are padded with zeros: 3725 gives " 1:02:05".
            return string.Format("{0,2}:{1,2}:{2,2}", hour,
                minute.ToString().PadLeft(2, '0'),
                second.ToString().PadLeft(2, '0'));
        }

        public object ConvertBack(object value, Type targetType,
         object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
    }
}
