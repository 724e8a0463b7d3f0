/*
 * Turns a string, taken as a relative or absolute image URI, into a new 16 by 16 Image element
 * with high-quality bitmap scaling, for use as an icon. Null or empty text leaves the target
 * unchanged, and converting back throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MTDiagnosticTool
{
    [ValueConversion(typeof(string), typeof(Image))]
    public class MenuIconConverter : IValueConverter
    {
        #region IValueConverter Members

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
            if (value == null) { return Binding.DoNothing; }

            string iconUri = value.ToString();
            
            if(string.IsNullOrEmpty(iconUri)) { return Binding.DoNothing; }

            // A new Image is made on every call so that no element is shared between bound
            // targets, since a WPF element can have only one parent.
            Image img = new Image();
            img.Width = 16;
            img.Height = 16;

            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            // The text is passed to the Uri constructor unchanged; text that is not a valid URI
            // makes that constructor throw.
            BitmapImage bitmap = new BitmapImage(new Uri(iconUri, UriKind.RelativeOrAbsolute));

            img.Source = bitmap;

            return img;
        }

        /// <summary>
        /// Convert Back Not implemented
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("Not implemented");
        }
        #endregion
    }
}
