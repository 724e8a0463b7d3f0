/*
 * Picks the colour of one LED cell from two bound values: a view model and the Led to show. A
 * main-window view model is judged by Settings.GetLedStatus against the saved setup, while a popup
 * view model goes to ConvertEx, which applies the visibility and threshold rules itself. Both
 * paths return transparent when an input is missing and mid-grey for the value 32767. Otherwise
 * the brush starts in the view model's fail colour and may turn blue or green. The parameter
 * "Border" gives opaque colours; any other value gives the same hues at alpha 100 for a fill.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Converter for the LED battery display
    /// </summary>
    public class LedValueConverter : IMultiValueConverter
    {
        /// <summary>
        /// IMultiValueConverter Convert
        /// </summary>
        /// <param name="values"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //[0] - MainWindowViewModel
            //[1] - Led to check
            MainWindowViewModel mainWindowVM = values[0] as MainWindowViewModel;
            // The binding must supply at least two values, since values[1] is read on every
            // colouring path.
            LEDDataPopupViewModel popupVM = values[0] as LEDDataPopupViewModel;
            if (mainWindowVM == null)
            {
                if (popupVM == null)
                {
                    return Brushes.Transparent;
                }
                // A popup view model is coloured by ConvertEx, which checks values[0] again
                // itself.
                return ConvertEx(values, targetType, parameter, culture);
            }
            // With no selected camera nothing can be judged, so the cell is left transparent.
            CameraViewModel selectedCam = mainWindowVM.SelectedCamera;
            if (selectedCam == null)
            {
                return Brushes.Transparent;
            }
            Led LEDToCheck = values[1] as Led;
            // A bound item that is not a Led also returns transparent.
            if (LEDToCheck == null)
            {
                return Brushes.Transparent;
            }
            
            //if the LED value is 32767, gray is used for that LED.
            if (LEDToCheck.Value == 32767)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 128, 128));
            }

            // The brush starts in the fail colour. A missing camera returns early; a hidden LED
            // gets blue and a good one green.
            SolidColorBrush brush = new SolidColorBrush();

            //if statements dependent on whether the LED should be using LED group visibilty settings or the camera setting configuration.
            if ((string)parameter == "Border")
                brush.Color = mainWindowVM.LedFailColor;
            else
                brush.Color = System.Windows.Media.Color.FromArgb(100, mainWindowVM.LedFailColor.R, mainWindowVM.LedFailColor.G, mainWindowVM.LedFailColor.B);
            // The saved setup's camera with the same id decides, as SettingsModel.GetLedStatus
            // tells; in per-camera mode a camera missing from it shows a dark grey instead of any
            // pass/fail colour.
            Camera cam = XMLConfigReader.Instance.SetupConfiguration.GetCameraById(selectedCam.Id);
            if (mainWindowVM.Settings.VisibilityUsage != VisibilityUsage.Group && cam == null)
            {
                brush.Color = System.Windows.Media.Color.FromArgb(255, 100, 100, 100);
                return brush;
            }
            // In group mode cam may be null here and is passed on as is; any status other than
            // Skipped or Good leaves the fail colour set above.
            switch (mainWindowVM.Settings.GetLedStatus(LEDToCheck, cam))
            {
                // Each state keeps one hue for border and fill; only the alpha changes, 255 for
                // "Border" and 100 otherwise.
                case LEDVisibilityStatus.Skipped:
                    // A hidden LED shows blue, not fail.
                    if ((string)parameter == "Border")
                        brush.Color = System.Windows.Media.Color.FromArgb(255, 80, 200, 255);
                    else
                        brush.Color = System.Windows.Media.Color.FromArgb(100, 80, 200, 255);
                    break;
                case LEDVisibilityStatus.Good:
                    if ((string)parameter == "Border")
                        brush.Color = System.Windows.Media.Color.FromArgb(255, 75, 205, 0);
                    else
                        brush.Color = System.Windows.Media.Color.FromArgb(100, 75, 205, 0);
                    break;
            }

            return brush;
        }

        /// <summary>
        /// Colours an LED for the popup view model, applying the rules inline instead of through
        /// GetLedStatus, after the same transparent and mid-grey early returns as Convert.
        /// </summary>
        public object ConvertEx(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //[0] - LEDDataPopupViewModel
            //[1] - Led to check
            LEDDataPopupViewModel popupVM = values[0] as LEDDataPopupViewModel;
            if (popupVM == null)
            {
                return Brushes.Transparent;
            }
            CameraViewModel selectedCam = popupVM.SelectedCamera;
            if (selectedCam == null)
            {
                return Brushes.Transparent;
            }
            Led LEDToCheck = values[1] as Led;
            if (LEDToCheck == null)
            {
                return Brushes.Transparent;
            }
            // Same 32767 check as Convert, returning opaque mid-grey before any rule is looked at.
            if (LEDToCheck.Value == 32767)
            {
                return new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 128, 128, 128));
            }
            SolidColorBrush brush = new SolidColorBrush();

            // The fail colour is the default; every branch below either replaces it or returns it.
            if ((string)parameter == "Border")
                brush.Color = popupVM.LedFailColor;
            else
                brush.Color = System.Windows.Media.Color.FromArgb(100, popupVM.LedFailColor.R, popupVM.LedFailColor.G, popupVM.LedFailColor.B);
            // Group mode looks only at the Led's own flags: GroupVisibility false means fail,
            // Visibility false means blue, and otherwise green.
            if (popupVM.Settings.VisibilityUsage == VisibilityUsage.Group)
            {
                if (!LEDToCheck.GroupVisibility)
                {
                    if ((string)parameter == "Border")
                        brush.Color = popupVM.LedFailColor;
                    else
                        brush.Color = System.Windows.Media.Color.FromArgb(100, popupVM.LedFailColor.R, popupVM.LedFailColor.G, popupVM.LedFailColor.B);
                    return brush;
                }
                else
                {
                    if (!LEDToCheck.Visibility)
                    {
                        if ((string)parameter == "Border")
                            brush.Color = System.Windows.Media.Color.FromArgb(255, 80, 200, 255);
                        else
                            brush.Color = System.Windows.Media.Color.FromArgb(100, 80, 200, 255);

                        return brush;
                    }
                    else
                    {
                        if ((string)parameter == "Border")
                            brush.Color = System.Windows.Media.Color.FromArgb(255, 75, 205, 0);
                        else
                            brush.Color = System.Windows.Media.Color.FromArgb(100, 75, 205, 0);

                        return brush;
                    }
                }
            }
            else
            {
                SettingsModel SelectedSettings = popupVM.Settings;

                Camera cam = null;
                // When the popup's LED data came from an XML file, the camera is looked up in
                // SetupConfigurationEx instead of SetupConfiguration.
                if (popupVM.LEDDataFromXMLFile)
                    cam = XMLConfigReader.Instance.SetupConfigurationEx.GetCameraById(selectedCam.Id);
                else
                    cam = XMLConfigReader.Instance.SetupConfiguration.GetCameraById(selectedCam.Id);

                // No saved camera with this id gives an opaque dark grey, whatever the parameter.
                if (cam == null)
                {
                    brush.Color = System.Windows.Media.Color.FromArgb(255, 100, 100, 100);
                    return brush;
                }
                // An LED hidden in the saved setup shows blue whatever its current reading.
                if (!cam.Leds[LEDToCheck.Id].Visibility)
                {
                    if ((string)parameter == "Border")
                        brush.Color = System.Windows.Media.Color.FromArgb(255, 80, 200, 255);
                    else
                        brush.Color = System.Windows.Media.Color.FromArgb(100, 80, 200, 255);

                    return brush;
                }
                else
                {
                    // Visible in the saved setup but not visible now counts as a fail.
                    if (!LEDToCheck.Visibility)
                    {
                        if ((string)parameter == "Border")
                            brush.Color = popupVM.LedFailColor;
                        else
                            brush.Color = System.Windows.Media.Color.FromArgb(100, popupVM.LedFailColor.R, popupVM.LedFailColor.G, popupVM.LedFailColor.B);
                        return brush;
                    }
                    else
                    {
                        // Only a value that passes the check turns green; a failed check falls
                        // through with the fail colour still set.
                        if (popupVM.Settings.UseLEDRangeValues)
                        {
                            // Range mode compares against the saved LED's inclusive Min and Max:
                            // with Min 200 and Max 800, a value of 800 passes and 801 fails.
                            if (LEDToCheck.Value <= cam.Leds[LEDToCheck.Id].Max && LEDToCheck.Value >= cam.Leds[LEDToCheck.Id].Min)
                            {
                                if ((string)parameter == "Border")
                                    brush.Color = System.Windows.Media.Color.FromArgb(255, 75, 205, 0);
                                else
                                    brush.Color = System.Windows.Media.Color.FromArgb(100, 75, 205, 0);
                            }
                        }
                        else
                        {
                            // Threshold mode scales the saved value and also applies absolute
                            // caps. Take a saved value of 1000, LedThresholdMin 0.8,
                            // LedThresholdMax 1.2 and caps from 100 to 5000: a reading of 900
                            // passes, while 1300 fails the upper bound of 1200.
                            if (LEDToCheck.Value <= cam.Leds[LEDToCheck.Id].Value * SelectedSettings.LedThresholdMax &&
                                LEDToCheck.Value <= SelectedSettings.LedThresholdMaxCap &&
                                LEDToCheck.Value >= SelectedSettings.LedThresholdMinCap &&
                                LEDToCheck.Value >= cam.Leds[LEDToCheck.Id].Value * SelectedSettings.LedThresholdMin)
                            {
                                if ((string)parameter == "Border")
                                    brush.Color = System.Windows.Media.Color.FromArgb(255, 75, 205, 0);
                                else
                                    brush.Color = System.Windows.Media.Color.FromArgb(100, 75, 205, 0);
                            }
                        }
                    }
                }
            }

            return brush;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetTypes"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Colours go one way only; converting back always throws.
            throw new NotImplementedException();
        }
    }
}
