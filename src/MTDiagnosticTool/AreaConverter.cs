/*
 * Converts between a circle's area and its diameter. Convert gives the diameter rounded to one
 * decimal, and ConvertBack parses a typed diameter and returns the area.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace MTDiagnosticTool
{
    class AreaConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Binding.DoNothing;

            double area = System.Convert.ToDouble(value);
            
            // Diameter is 2·√(area/π), so an area of 78.54 gives √25 = 5, which becomes 10.0.
            double width = Math.Round(Math.Sqrt(area / Math.PI) * 2.0, 1);

            return width;
        }

        public object ConvertBack(object value, Type targetType,
         object parameter, System.Globalization.CultureInfo culture)
        {
            string width = value as string;
            double w = 0;

            bool succeeded = double.TryParse(width, NumberStyles.Any, CultureInfo.InvariantCulture, out w);

            // Text that does not parse, including a value that is not a string, gives the boxed
            // int 0, not a double.
            if (!succeeded)
                return 0;

            double area = (Math.PI * (w * w)) / 4;

            return area;
        }
        #endregion
    }
}
