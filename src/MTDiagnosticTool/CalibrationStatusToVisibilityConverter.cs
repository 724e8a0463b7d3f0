using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// This converter returns Visibility.Visible if the calibration state of the value matches the boolean
    /// converter parameter, otherwise it returns Visibility.Collapsed value.
    /// </summary>
    [ValueConversion(typeof(Boolean), typeof(Visibility))]
    public class CalibrationStatusToVisibilityConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // If value is null abort conversion
            if (value == null)
            {
                // DoNothing keeps the target's current visibility instead of collapsing it.
                return Binding.DoNothing;
            }

            // if (converter) parameter is null abort conversion
            if (parameter == null)
            {
                return Binding.DoNothing;
            }

            // try to convert passed value into SensorBarStatus type
            // if value is defined and is equal to expected value
            Boolean calibrationValue = false;
            // An undefined value or any status other than CalibrationDone counts as not calibrated, so
            // the element shows for the false parameter.
            if (Enum.IsDefined(typeof(SensorBarStatus), value))
            {
                if ((SensorBarStatus)value == SensorBarStatus.CalibrationDone)
                {
                    calibrationValue = true;
                }
            }

            Boolean result = false;
            // An unparsable parameter leaves result false, so it behaves as "show when not
            // calibrated".
            Boolean.TryParse(parameter.ToString(), out result);

            if (calibrationValue)
            {
                return result ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Not calibrated inverts the parameter: "False" shows the element and "True"
                // collapses it.
                return result ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// The back conversion is not implemented 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Not implemented");
        }
    }

    /// <summary>
    /// This converter returns Visibility.Visible values if value is equal to the converter parameter, otherwise
    /// it returns Visibility.Collapsed value.
    /// </summary>
    public class ConfigurationViewModeToVisibilityConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            char[] delimiters = { ' ', ',', '.', ':', '\t' };

            // If value is null abort conversion
            if (value == null)
            {
                // Unlike the calibration converter, missing input hides the element rather than
                // leaving it unchanged.
                return Visibility.Collapsed;
            }

            // if (converter) parameter is null abort conversion
            if (parameter == null)
            {
                return Visibility.Collapsed;
            }

            // check convert parameters
            string delimitedString = (String)parameter;
            // Empty parts from doubled or trailing delimiters, as in "A, B", are dropped.
            string[] paramParts = delimitedString.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length < 1)
            {
                // hide if there are no valid parameters 
                return Visibility.Collapsed;
            }

            // check if all items are valid ConfigurationViewMode
            // hide if an item is invalid
            for (int i = 0; i < paramParts.Length; i++)
            {
                // IsDefined on a string is case-sensitive and matches names only, so "0" or
                // "normal" never pass.
                if (!Enum.IsDefined(typeof(ConfigurationViewMode), paramParts[i]))
                {
                    return Visibility.Collapsed;
                }
            }

            // try to convert passed value into ConfigurationViewMode type
            // if value is defined and is equal to expected value
            for (int i = 0; i < paramParts.Length; i++ )
            {
                // The value must be a boxed ConfigurationViewMode; the cast throws for any other
                // type.
                if ((ConfigurationViewMode)Enum.Parse(typeof(ConfigurationViewMode), paramParts[i]) == (ConfigurationViewMode)value)
                {
                    return Visibility.Visible;
                }
            }

            // hide if no item matches with value
            return Visibility.Collapsed;
        }

        /// <summary>
        /// The back conversion is not implemented 
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Not implemented");
        }
    }
}
