/*
 * Turns an integer percentage into a Point, with the converter parameter choosing the fixed
 * formula that places it; most cases scale by value/100. A missing value or parameter leaves the
 * target unchanged.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace MTDiagnosticTool
{
    class PointsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            if (parameter == null || value == null)
                return Binding.DoNothing;

            Point p = new Point();
            // The value must be a boxed int, or this cast throws; a parameter not named below
            // falls through the switch and returns the point (0, 0).
            int intVal = (int)value;
            switch ((string)parameter)
            {
                case "LP0":
                    {
                        // LP0 keeps Y at 1.0 and moves X right: 30 gives (0.3, 1.0).
                        p.X = 0.0 + ((double)intVal / 100);
                        p.Y = 1.0;

                        break;
                    }

                case "LP2":
                    {
                        p.X = 0.25;
                        // LP2, LP3 and RP1 share Y = 1 − v/100 at X 0.25, 0.5 and 0.75, so 30
                        // gives a Y of 0.7.
                        p.Y = 1.0 - (double)intVal / 100;

                        break;
                    }

                case "LP3":
                    {
                        p.X = 0.5;
                        p.Y = 1.0 - (double)intVal / 100;

                        break;
                    }

                case "RP1":
                    {
                        p.X = 0.75;
                        p.Y = 1.0 - (double)intVal / 100;

                        break;
                    }

                case "RP3":
                    {
                        p.X = 1.0 - ((double)intVal / 100);
                        p.Y = 1.0;

                        break;
                    }

                case "RP2":
                    {
                        // RP2 starts at 0.6 and moves left: 30 gives (0.3, 1.0).
                        p.X = 0.6 - ((double)intVal / 100);
                        p.Y = 1.0;

                        break;
                    }

                case "FP1":
                    {
                        p.X = -0.0;
                        // FP1 stays at X 0 and goes to negative Y by 6.5 times the fraction: 20
                        // gives Y −1.3.
                        p.Y = 0.0 - ((double)intVal / 100) * 6.5;

                        break;
                    }

                case "FP3":
                    {
                        // FP3 divides by 250 instead of 100: 50 gives (0.7, 1.0).
                        p.X = 0.5 + ((double)intVal / 250);
                        p.Y = 1.0;

                        break;
                    }
            }

            return p;
        }

        public object ConvertBack(object value, Type targetType,
         object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
    }
}
