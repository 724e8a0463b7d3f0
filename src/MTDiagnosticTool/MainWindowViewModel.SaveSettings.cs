/*
 * Writes the edited touch settings to the connected device as a fixed sequence of feature-report
 * groups, each sent with retries and each needing an Ok acknowledgement before the next group
 * starts. SaveSettingsAsync guards entry with usbBusy, takes a clone of Settings, parses the
 * firmware revision and then sends only the groups that revision supports. It advances
 * SaveSettingsProgress from 1 to 11 and updates InfoPopupMessage as it goes. Each group's writer,
 * like SaveStylusShadows, arms writeAckEvent, sends one report and waits for the acknowledgement
 * or a timeout. A failed group reports its state, clears usbBusy and SavingSettings and stops the
 * save. A full success ends with either a device reboot and USB rescan or a calibration request,
 * then notifies colleagues through the mediator.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.Windows.Controls;

using Cinch;
using NLog;
using Microsoft.Win32;

using MEFedMVVM.ViewModelLocator;

using Telrero.USBLib;

using Telrero;
using Telerik.Windows.Controls.Charting;
using MahApps.Metro;

namespace MTDiagnosticTool
{
    [ExportViewModel("MainWindowViewModel")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns at once, leaving usbBusy untouched, when no device is connected or another USB
        /// exchange is running. A non-empty args becomes both the first popup message and the final
        /// one on success.
        /// </summary>
        private async Task SaveSettingsAsync(string args)
        {
            // ackState carries the result of the current group's retry loop, and starting at Idle
            // lets the first loop run.
            AcknowledgeState ackState = AcknowledgeState.Idle;
            // Set only when changed USB pipes were written, and it picks the reboot path over the
            // calibration request at the end.
            bool rebootRequired = false;
            if (!TelreroUSB.Instance.IsConnected || usbBusy)
            {
                return;
            }
            // Blocks the calling thread until IsCalibrating is false or 6000 ms pass, whichever
            // comes first. The save goes on either way, because the return value is ignored.
            SpinWait.SpinUntil(() => !IsCalibrating, 6000);
            // From here on every return path sets usbBusy back to false, and a second call made
            // while it is set returns at the guard above.
            usbBusy = true;
            string info = args;
            if (!String.IsNullOrEmpty(info))
                InfoPopupMessage = info;

            // All groups are written from clone, while the UsbPipesDirty flag is cleared on
            // Settings itself after a successful pipe write.
            SettingsModel clone = Settings.Clone();
            SavingSettings = true;
            double firmwareVersion;
            // The revision is parsed with the invariant culture, so "7.51" reads the same on any
            // locale. If it does not parse, nothing is sent, and the else branch below reports it
            // and clears usbBusy and SavingSettings.
            if (double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out firmwareVersion))
            {
                // Only groups whose firmware threshold is met are sent. For a revision of 7.45 the
                // stylus (7.0), regions mask (7.2) and stylus shadows (7.41) groups go out, while
                // liquid rejection (7.51) is skipped. The configuration and auxiliary port groups
                // have no threshold.
                SaveSettingsProgressTotal = GetTotalSettings(firmwareVersion);
                SaveSettingsProgress = 1;
                InfoPopupMessage = "Saving Calibration.";
                // Revisions below 5.3 skip the touch modes group and the pipe prompt entirely, so
                // UsbPipesDirty is neither checked nor cleared.
                if (firmwareVersion >= 5.3)
                {
                    // When pipes changed, the user must confirm first, because writing the touch
                    // modes in that case ends in a reboot.
                    if (clone.UsbPipesDirty)
                    {
                        InfoPopupMessage = "USB Pipe Change! Continuing will change device usb pipes and will force a device reboot.";
                        // ShowDialog gives true for OK, false for Cancel and null when the dialog
                        // closes without a choice. False and null both skip the touch modes group
                        // and let the remaining groups continue, and UsbPipesDirty stays set.
                        bool? result = uiVisualizerService.ShowDialog("OkCancelPopup", this);
                        if (result.HasValue)
                        {
                            if (result.Value)
                            {
                                currentWriteAcknowledgeId = (int)OutFeatureReport.TouchModes;
                                // Up to RETRYCOUNT attempts, stopping early on Ok or when the
                                // token is cancelled. If the token is already cancelled, no
                                // attempt runs and ackState stays Idle, so the check below fails
                                // and the popup shows Idle.
                                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                                {
                                    ackState = await WriteTouchSettingsAsync(clone);
                                }
                                if (ackState != AcknowledgeState.Ok)
                                {
                                    SavingSettings = false;
                                    InfoPopupMessage = String.Format("Save Settings \nMode Data Failed. \n{0}", ackState.ToString());
                                    ShowInfoDialogFromAsync(null);
                                    usbBusy = false;
                                    return;
                                }
                                // Cleared on Settings, not on the clone, so a later save does not
                                // prompt again unless the flag is set again.
                                Settings.UsbPipesDirty = false;
                                rebootRequired = true;
                            }
                            else
                            {
                                InfoPopupMessage = "USB Pipe Settings NOT Saved.";
                            }
                        }
                    }
                    else
                    {
                        // With unchanged pipes the touch modes group is written without asking and
                        // without a reboot.
                        currentWriteAcknowledgeId = (int)OutFeatureReport.TouchModes;
                        for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                        {
                            ackState = await WriteTouchSettingsAsync(clone);
                        }
                        if (ackState != AcknowledgeState.Ok)
                        {
                            SavingSettings = false;
                            InfoPopupMessage = String.Format("Save Settings \nMode Data Failed. \n{0}", ackState.ToString());
                            ShowInfoDialogFromAsync(null);
                            usbBusy = false;
                            return;
                        }
                    }
                }

                // SaveSettingsProgress steps through 2 to 10 whether or not a group is skipped by
                // its firmware check, so the progress also advances past skipped groups.
                SaveSettingsProgress = 2;
                InfoPopupMessage = "Saving Configuration.";
                currentWriteAcknowledgeId = (int)OutFeatureReport.CalibrationData;
                // ackState is reset before each group. Otherwise the previous group's Ok
                // would skip this loop entirely.
                ackState = AcknowledgeState.Idle;
                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    ackState = await WriteAlgorithmSettings(clone);
                }
                // Each failure branch follows the same order: SavingSettings off, the group name
                // and final state in the popup, the dialog, usbBusy off, then return, so no later
                // group is sent.
                if (ackState != AcknowledgeState.Ok)
                {
                    SavingSettings = false;
                    InfoPopupMessage = String.Format("Save Settings \nShadow Data Failed. \n{0}", ackState.ToString());
                    ShowInfoDialogFromAsync(null);
                    usbBusy = false;
                    return;
                }
                SaveSettingsProgress = 3;
                InfoPopupMessage = "Saving Shadow Data.";
                if (firmwareVersion >= 4.0)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.CalibrationDataEx;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteOperationTimesSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nShadow Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 4;
                InfoPopupMessage = "Saving Charms.";
                if (firmwareVersion >= 4.2)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.ScreenMask;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteTouchConfidenceSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nCharms Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 5;
                InfoPopupMessage = "Saving Transformations.";
                if (firmwareVersion >= 5.3)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.TouchTransform;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteTouchPositionSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nTransforms Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }

                SaveSettingsProgress = 6;
                InfoPopupMessage = "Saving Stylus Data.";
                if (firmwareVersion >= 7.0)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.Stylus;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteTouchColorChangeSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nStylus Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 7;
                InfoPopupMessage = "Saving Regions Mask Data.";
                if (firmwareVersion >= 7.2)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.RegionsMask;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteScreenMaskSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nRegions Mask Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 8;
                InfoPopupMessage = "Saving Liquid Rejection Data.";
                // Liquid rejection is checked against 7.51 before stylus shadows is checked
                // against 7.41, so on revisions 7.41 up to 7.50 only the second of the two is
                // sent.
                if (firmwareVersion >= 7.51)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.Water;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await WriteWatershedShadowSettings(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nLiquid Rejection Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 9;
                InfoPopupMessage = "Saving Liquid Rejection Data.";
                if (firmwareVersion >= 7.41)
                {
                    currentWriteAcknowledgeId = (int)OutFeatureReport.StylusShadows;
                    ackState = AcknowledgeState.Idle;
                    for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    {
                        ackState = await SaveStylusShadows(clone);
                    }
                    if (ackState != AcknowledgeState.Ok)
                    {
                        SavingSettings = false;
                        InfoPopupMessage = String.Format("Save Settings \nStylus Shadows Data Failed. \n{0}", ackState.ToString());
                        ShowInfoDialogFromAsync(null);
                        usbBusy = false;
                        return;
                    }
                }
                SaveSettingsProgress = 10;
                InfoPopupMessage = "Saving Auxiliary Port Data.";
                // The auxiliary port group is sent on every revision that passed the parse.
                currentWriteAcknowledgeId = (int)OutFeatureReport.ComPort;
                ackState = AcknowledgeState.Idle;
                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    ackState = await SaveAuxPort(clone);
                }
                if (ackState != AcknowledgeState.Ok)
                {
                    SavingSettings = false;
                    InfoPopupMessage = String.Format("Save Settings \nAuxiliary Port Data Failed. \n{0}", ackState.ToString());
                    ShowInfoDialogFromAsync(null);
                    usbBusy = false;
                    return;
                }

                // usbBusy is released before the reboot or calibration request below, so those
                // steps run with the guard already open.
                usbBusy = false;
                SaveSettingsProgress = 11;
                InfoPopupMessage = "Saving Complete.";
                SavingSettings = false;
                if (String.IsNullOrEmpty(info))
                    InfoPopupMessage = "Settings Saved";
                else
                    InfoPopupMessage = info;

                // if we were an applied profile, then now we are a regular settings config
                if (SettingsModel.CurrentProfile != SettingsProfile.Default.GetDescription())
                {
                    // This replaces the message set just above, so after a non-default profile the
                    // popup shows the profile name rather than info or "Settings Saved".
                    InfoPopupMessage = String.Format("{0} Profile settings applied", SettingsModel.CurrentProfile);
                    SettingsModel.CurrentProfile = SettingsProfile.Default.GetDescription();
                }

                // The result dialog is shown only when neither requestToSaveSettings nor
                // requestToResetSettings is set, and either flag suppresses it.
                if (!requestToSaveSettings)
                {
                    if (!requestToResetSettings)
                    {
                        ShowInfoDialogFromAsync(null);
                    }
                }

                if (rebootRequired)
                {
                    // The device is given 2000 ms after the reboot request before its driver
                    // entries are uninstalled to force a rescan. The wait is awaited, so the
                    // calling thread is not blocked.
                    TelreroUSB.Instance.RequestReboot();
                    await TaskEx.Delay(2000);
                    if (!TelreroUSB.Instance.UninstallDevices())
                    {
                        InfoPopupMessage = "USB rescan was unsuccessful.";
                        ShowInfoDialogFromAsync(null);
                    }
                }
                else
                {
                    TelreroUSB.Instance.RequestCalibration();
                }

                // Listeners registered for RequestResetCompleteMessage receive the live Settings,
                // not the clone. requestToSaveSettings is cleared only on this success path.
                Mediator.Instance.NotifyColleagues<SettingsModel>("RequestResetCompleteMessage", Settings);
                requestToSaveSettings = false;
            }
            else
            {
                SavingSettings = false;
                InfoPopupMessage = "Revision number check failed.";
                ShowInfoDialogFromAsync(null);
                usbBusy = false;
            }
        }

        /// <summary>
        /// Sends one StylusShadows feature report built from the snapshot, then waits for the
        /// matching acknowledgement. A timeout returns Timeout, and cancellation before sending
        /// returns Canceled.
        /// </summary>
        private async Task<AcknowledgeState> SaveStylusShadows(SettingsModel sm)
        {
            // The completion source is replaced before the cancellation check and the send, so the
            // awaited task belongs to this write and not to an earlier one.
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // Buffer length comes from the report's GetLength. Bytes 0 and 1 hold the output
            // marker and the report id, and five 16-bit values follow with the low byte first. For
            // a min area of 300 (0x012C), buffer[2] is 0x2C and buffer[3] is 0x01. Only values
            // from 0 to 65535 survive this two-byte encoding.
            byte[] buffer = new byte[OutFeatureReport.StylusShadows.GetLength()];
            buffer[0] = (byte)OutFeatureReport.Output;
            buffer[1] = (byte)OutFeatureReport.StylusShadows;
            buffer[2] = (byte)(sm.StylusShadowMinArea & 0xFF);
            buffer[3] = (byte)(sm.StylusShadowMinArea >> 8);
            buffer[4] = (byte)(sm.StylusShadowMaxArea & 0xFF);
            buffer[5] = (byte)(sm.StylusShadowMaxArea >> 8);
            buffer[6] = (byte)(sm.EraserShadowMinArea & 0xFF);
            buffer[7] = (byte)(sm.EraserShadowMinArea >> 8);
            buffer[8] = (byte)(sm.EraserShadowMaxArea & 0xFF);
            buffer[9] = (byte)(sm.EraserShadowMaxArea >> 8);
            buffer[10] = (byte)(sm.StylusPalmRejectionRadius & 0xFF);
            buffer[11] = (byte)(sm.StylusPalmRejectionRadius >> 8);
            // Bytes 12 and 13 stay zero unless the matching readiness flag is set, because a new
            // byte array starts zeroed.
            if (is994Ready)
                buffer[12] = (byte)sm.IRFrequency;
            if (is1033Ready)
                buffer[13] = Convert.ToByte(sm.StylusUpThreshold);
            TelreroUSB.Instance.SaveSettings(buffer);
            // The acknowledgement is waited for up to TIMEOUT milliseconds.
            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            // Status is checked after the wait. Anything other than RanToCompletion, including an
            // acknowledgement still pending, counts as Timeout.
            if (ackTask.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }
            return AcknowledgeState.Timeout;
        }
    }
}
