/*
 * Shows a hex string as space-separated pairs, and on the way back strips spaces, upper-cases the
 * text and keeps it only if all characters are hex digits, otherwise repeating the last accepted
 * value.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace MTDiagnosticTool
{
    public class HexStringConverter : IValueConverter
    {
        /// <summary>
        /// Starts null, so invalid text entered before any valid text converts back to null.
        /// </summary>
        private string lastValidValue;

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            string result = null;

            if (value != null && value is string)
            {
                string s = ((string) value);
                char[] cs = s.ToCharArray();
                // Counting from one, each even-positioned character gets a trailing space, so
                // "0A1B2" becomes "0A 1B 2".
                var query = cs.Select((p, i) => ((++i % 2) != 0) ? p.ToString() : p.ToString() + " ");
                result = string.Join(string.Empty, query).Trim();
            }

            return result;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            object result = null;

            if (value != null && value is string)
            {
                string s = ((string) value).Replace(" ", string.Empty).ToUpper();
                // An empty string matches the pattern, so clearing the text is accepted.
                result = lastValidValue = IsHex(s) ? s : lastValidValue;
            }
            
            return result;
        }

        private bool IsHex(string text)
        {
            Regex regex = new Regex(@"^[0-9A-Fa-f]*$");
            
            return regex.IsMatch(text);
        }
    }
}
