/*
 * Prompts for a serial number in a MahApps input dialog over the main window and writes it to the
 * USB device as a feature report. The text is UTF-16 encoded, cut to fit, and placed after the
 * report ID byte. InputSerialShowing is true only while the dialog is open, and any exception is
 * shown to the user as an error.
 */
using System;
using System.Linq.Expressions;
using System.Text;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telrero.USBLib;
using NLog;
using System.ComponentModel.Composition;
using MEFedMVVM.ViewModelLocator;
using MahApps.Metro.Controls.Dialogs;
using Telerik.Windows.Controls;
using MTDiagnosticTool.Helpers;
using MTDiagnosticTool.Views;
using System.Timers;
using System.Xml.XPath;
using System.Xml.Xsl;
using Action = System.Action;

namespace MTDiagnosticTool
{
    #region MainWindowViewModel

    public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
    {

        #region -- Utility function --

        /// <summary>
        /// Because the method is async void, failures both before and after the await end up in the
        /// catch below.
        /// </summary>
        async void DisplayInputSerialBox()
        {
            try
            {
                MainWindow window = ViewAwareStatusService.View as MainWindow;
                InputSerialShowing = true;
                window.MetroDialogOptions.ColorScheme = MetroDialogColorScheme.Theme;
                string stringValue = await DialogManager.ShowInputAsync(
                    window, "Serial Number", "Enter serial number in the box.", null);
                InputSerialShowing = false;

                // No write happens when the dialog returns null or the device reports no serial
                // number.
                if ((stringValue != null) && (TelreroUSB.Instance.SerialNumberString != null))
                {
                    byte[] buffer = new byte[OutFeatureReport.Serial.GetLength()];
                    buffer[0] = (byte)OutFeatureReport.Serial;
                    byte[] stringBytes = Encoding.Unicode.GetBytes(stringValue);
                    byte[] stringToCopy = stringBytes;

                    // Keeps at most buffer.Length - 2 bytes: with a 34-byte report that is 32
                    // bytes, or 16 UTF-16 characters, and the final byte stays zero.
                    if (stringBytes.Length > (buffer.Length - 2))
                    {
                        stringToCopy = new byte[buffer.Length - 2];
                        Array.Copy(stringBytes, stringToCopy, buffer.Length - 2);
                    }

                    Buffer.BlockCopy(stringToCopy, 0, buffer, 1, stringToCopy.Length);
                    // A false return only shows an error, and nothing retries the write.
                    if (!TelreroUSB.Instance.WriteFeatureReport(buffer))
                    {
                        messageBoxService.ShowError("The serial number was not written.");
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure, such as a view that is not the main window, is shown to the user,
                // and the box no longer counts as showing.
                string msg = e.Message; // For a break point
                InputSerialShowing = false;
                messageBoxService.ShowError(msg);
            }
        }

        #endregion


    }

    #endregion

}
