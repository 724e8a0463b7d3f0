/*
 * Pushes the values held in this.Settings to the connected touch device as a sequence of USB
 * feature reports, choosing which reports to send from the firmware revision number the device
 * reports. Each report is a byte array whose first byte is the OutFeatureReport id; its remaining
 * bytes are filled from settings, with multi-byte values written low byte first.
 * SaveSettingsProgress moves through ESaveSettingsResult steps as the reports go out, and
 * savingSettingsEvent is reset at the start and set again when a save ends. The smaller helpers
 * push work onto the thread pool, start calibration view models or show dialogs.
 */
namespace MTDiagnosticTool
{
    using System;
    using System.ComponentModel.Composition;
    using System.Threading;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Threading;
    using Telrero.DFULib;
    using Telrero.USBLib;
    using Cinch;
    using MTDiagnosticTool.Views;
    using MahApps.Metro.Controls;
    using MahApps.Metro.Controls.Dialogs;
    using MEFedMVVM.ViewModelLocator;
    using NLog;

    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Runs the whole save on the dispatcher thread: it parses the revision, sends every report
        /// its firmware supports, reports the outcome in a popup, then requests a reboot or a
        /// calibration. An optional string argument replaces the popup text before the reports are
        /// written.
        /// </summary>
        private async void OnSaveSettingsViewMessage(object args)
        {
            // The method reads and writes UI-bound properties and opens dialogs, so it must run on
            // the thread that owns the Dispatcher.
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                // The call from another thread is not retried here; it is handed to
                // ExecuteSaveSettingsCommand on the dispatcher with the argument true, and this
                // call ends at once.
                this.Dispatcher.BeginInvoke(new Action<object>(this.ExecuteSaveSettingsCommand), new object[] { true });
                return;
            }

            bool usbpipes = false;
            double version = 0;
            // InvariantCulture keeps the decimal point fixed whatever the PC's locale, so a
            // revision such as "5.3" parses to 5.3 and can be compared against the version
            // thresholds below.
            if (!double.TryParse(TelreroUSB.Instance.RevisionNumber, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out version))
            {
                this.InfoPopupMessage = "Revision number check failed.";
                this.uiVisualizerService.ShowDialog("InformationPopup", this);
                // The event is set even on this early exit, so anything waiting for the save to
                // finish is released.
                this.savingSettingsEvent.Set();
                return;
            }

            // The total depends on the firmware version, because older firmware gets fewer
            // reports.
            this.SaveSettingsProgressTotal = this.GetTotalSettings(version);
            try
            {
                if (TelreroUSB.Instance.IsConnected)
                {
                    // From here until the final Set, anything waiting on savingSettingsEvent
                    // blocks until this save finishes.
                    this.savingSettingsEvent.Reset();

                    // Firmware 7.16 and newer is saved entirely by SaveSettingsAsync; none of the
                    // hand-built reports below are sent, and the popup, reboot and calibration
                    // steps at the end are skipped as well.
                    if (version >= 7.16)
                    {
                        await SaveSettingsAsync(string.Empty);
                        this.savingSettingsEvent.Set();
                        return;
                    }

                    this.SaveSettingsProgress = 0;

                    // Only a string argument changes the message; any other object, or null,
                    // leaves InfoPopupMessage as it is.
                    string message = args as string;
                    if (message != null)
                        this.InfoPopupMessage = message;

                    // Firmware from 5.3 on has a TouchModes report for the mouse and touch pipe
                    // settings; older firmware skips it and goes straight to the calibration
                    // report.
                    if (version >= 5.3)
                    {
                        logger.Info("SaveSettings Start");
                        // When the pipe settings have changed, the user must confirm first,
                        // because writing them makes the device reboot and re-enumerate.
                        if (this.Settings.UsbPipesDirty == true)
                        {
                            logger.Info("Settings.UsbPipesDirty");
                            this.InfoPopupMessage = "USB Pipe Change! Continuing will change device usb pipes and will force a device reboot.";

                            // The result is a nullable bool: true sends the report, false only
                            // sets a "not saved" message, and null does neither; in every case the
                            // remaining reports are still written.
                            bool? result = this.uiVisualizerService.ShowDialog("OkCancelPopup", this);

                            if (result == true)
                            {
                                //set usb pipe settings here
                                byte[] pipesReport = new byte[OutFeatureReport.TouchModes.GetLength()];
                                // Each Enable flag becomes a single byte of 0 or 1 through
                                // Convert.ToByte, and the last two bytes are always sent as zero.
                                pipesReport[0] = (byte)OutFeatureReport.TouchModes;
                                pipesReport[1] = (byte)this.Settings.MouseMode;
                                pipesReport[2] = Convert.ToByte(this.Settings.TouchWindowsEnableData);
                                pipesReport[3] = Convert.ToByte(this.Settings.TouchWindowsEnablePipe);
                                pipesReport[4] = Convert.ToByte(this.Settings.TouchTelreroEnableData);
                                pipesReport[5] = Convert.ToByte(this.Settings.TouchTelreroEnablePipe);
                                pipesReport[6] = Convert.ToByte(this.Settings.MouseEnableData);
                                pipesReport[7] = Convert.ToByte(this.Settings.MouseEnablePipe);
                                pipesReport[8] = Convert.ToByte(this.Settings.MouseRightClickEnable);
                                pipesReport[9] = (byte)this.Settings.MouseRightClickSensitivityEx;
                                // The dead band is scaled by DeadbandMultiplier and then truncated
                                // to a byte; for example, 2.5 with a multiplier of 10 is sent as
                                // 25.
                                pipesReport[10] = (byte)(this.Settings.MouseDeadBand * this.Settings.DeadbandMultiplier);
                                pipesReport[11] = Convert.ToByte(this.Settings.MouseMoveTrackMode);
                                pipesReport[12] = 0;
                                pipesReport[13] = 0;
                                // usbpipes is set only on this confirmed path, and later it
                                // selects the reboot-and-uninstall ending instead of a calibration
                                // request.
                                TelreroUSB.Instance.WriteFeatureReport(pipesReport);
                                Thread.Sleep(50);
                                this.Settings.UsbPipesDirty = false;
                                usbpipes = true;
                                this.InfoPopupMessage = "Settings Saved.";
                            }
                            else if (result == false)
                            {
                                // UsbPipesDirty stays true here, so the next save asks again.
                                this.InfoPopupMessage = "USB Pipe Settings NOT Saved.";
                            }
                        }
                        else
                        {
                            //set usb pipe settings here
                            byte[] pipesReport = new byte[OutFeatureReport.TouchModes.GetLength()];
                            // With nothing changed, the same report is sent without a prompt, and
                            // usbpipes stays false, so no reboot follows.
                            pipesReport[0] = (byte)OutFeatureReport.TouchModes;
                            pipesReport[1] = (byte)this.Settings.MouseMode;
                            pipesReport[2] = Convert.ToByte(this.Settings.TouchWindowsEnableData);
                            pipesReport[3] = Convert.ToByte(this.Settings.TouchWindowsEnablePipe);
                            pipesReport[4] = Convert.ToByte(this.Settings.TouchTelreroEnableData);
                            pipesReport[5] = Convert.ToByte(this.Settings.TouchTelreroEnablePipe);
                            pipesReport[6] = Convert.ToByte(this.Settings.MouseEnableData);
                            pipesReport[7] = Convert.ToByte(this.Settings.MouseEnablePipe);
                            pipesReport[8] = Convert.ToByte(this.Settings.MouseRightClickEnable);
                            pipesReport[9] = (byte)this.Settings.MouseRightClickSensitivityEx;
                            pipesReport[10] = (byte)(this.Settings.MouseDeadBand * this.Settings.DeadbandMultiplier);
                            pipesReport[11] = Convert.ToByte(this.Settings.MouseMoveTrackMode);
                            pipesReport[12] = 0;
                            pipesReport[13] = 0;
                            TelreroUSB.Instance.WriteFeatureReport(pipesReport);
                            this.Settings.UsbPipesDirty = false;
                            this.InfoPopupMessage = "Settings Saved.";
                            Thread.Sleep(50);
                        }
                    }
                    // The progress steps are assigned whether or not the version-gated report
                    // before them was sent, so the bar still moves forward on older firmware.
                    this.SaveSettingsProgress = (int)ESaveSettingsResult.USBPipes;

                    // The CalibrationData report is sent to every firmware version handled on this
                    // path. Its variable is reused later for the stylus report.
                    byte[] usbDelayReport = new byte[OutFeatureReport.CalibrationData.GetLength()];
                    usbDelayReport[0] = (byte)OutFeatureReport.CalibrationData;
                    usbDelayReport[1] = (byte)this.Settings.UsbBootDelay;
                    usbDelayReport[2] = (byte)this.Settings.NewTouchDelay;
                    // The threshold is converted to a byte before it is multiplied by ten; for
                    // example, 12 is sent as 120.
                    usbDelayReport[3] = (byte)((byte)this.Settings.SeparationThreshold * 10);
                    usbDelayReport[4] = (byte)this.Settings.MaximumShadow;
                    usbDelayReport[5] = (byte)this.Settings.MinimumShadow;
                    usbDelayReport[6] = (byte)this.Settings.FilterSize;
                    usbDelayReport[7] = (byte)this.Settings.CalibrationPeriod;
                    usbDelayReport[8] = (byte)this.Settings.RecoverySpeed;
                    usbDelayReport[9] = (byte)this.Settings.FilterDepth;
                    TelreroUSB.Instance.WriteFeatureReport(usbDelayReport);
                    Thread.Sleep(50);

                    // Firmware 4.0 and newer gets the touch-rejection and brightness report.
                    if (version >= 4.0)
                    {
                        byte[] tfReport = new byte[OutFeatureReport.CalibrationDataEx.GetLength()];
                        // Bit 0 carries TouchRejectEnable and bit 1 the full-screen maximum area
                        // flag, so both set gives 0x03.
                        byte filterSettings =
                            Convert.ToByte(this.Settings.TouchRejectEnable);
                        // flag the maximum touch area as full screen
                        if (this.Settings.TouchRejectMaxAreaFullScreen)
                            filterSettings |= 0x02;

                        tfReport[0] = (byte)OutFeatureReport.CalibrationDataEx;
                        tfReport[1] = filterSettings;
                        // The areas are 16-bit values sent low byte first; for example, 300
                        // (0x012C) becomes 0x2C followed by 0x01.
                        tfReport[2] = (byte)(this.Settings.TouchRejectMinArea & 0xff);
                        tfReport[3] = (byte)(this.Settings.TouchRejectMinArea >> 8);
                        tfReport[4] = (byte)(this.Settings.TouchRejectMaxArea & 0xff);
                        tfReport[5] = (byte)(this.Settings.TouchRejectMaxArea >> 8);
                        tfReport[6] = (byte)this.Settings.AMBrightness;
                        tfReport[7] = (byte)this.Settings.AMFrameTime;
                        // IMIdleTime and IMFrameTime take two bytes each, while AMBrightness,
                        // AMFrameTime and IMBrightness are cut to a single byte.
                        tfReport[8] = (byte)(this.Settings.IMIdleTime & 0xff);
                        tfReport[9] = (byte)(this.Settings.IMIdleTime >> 8);
                        tfReport[10] = (byte)this.Settings.IMBrightness;
                        tfReport[11] = (byte)(this.Settings.IMFrameTime & 0xff);
                        tfReport[12] = (byte)(this.Settings.IMFrameTime >> 8);
                        TelreroUSB.Instance.WriteFeatureReport(tfReport);
                    }
                    this.SaveSettingsProgress = (int)ESaveSettingsResult.Filters;

                    Thread.Sleep(50);

                    // Version 4.2 : Adding Touch Confidence
                    if (version >= 4.2)
                    {
                        byte[] tcReport = new byte[OutFeatureReport.ScreenMask.GetLength()];
                        tcReport[0] = (byte)OutFeatureReport.ScreenMask;
                        tcReport[1] = this.Settings.TouchConfidence;
                        // TOP
                        tcReport[2] = (byte)((int)((this.Settings.TopMask / 100) * Utility.MAX_UINT16) & 0xff);
                        tcReport[3] = (byte)((int)((this.Settings.TopMask / 100) * Utility.MAX_UINT16) >> 8);
                        // Bottom
                        tcReport[4] = (byte)((int)((this.Settings.BottomMask / 100) * Utility.MAX_UINT16) & 0xff);
                        tcReport[5] = (byte)((int)((this.Settings.BottomMask / 100) * Utility.MAX_UINT16) >> 8);
                        // Left
                        tcReport[6] = (byte)((int)((this.Settings.LeftMask / 100) * Utility.MAX_UINT16) & 0xff);
                        tcReport[7] = (byte)((int)((this.Settings.LeftMask / 100) * Utility.MAX_UINT16) >> 8);
                        // Right
                        tcReport[8] = (byte)((int)((this.Settings.RightMask / 100) * Utility.MAX_UINT16) & 0xff);
                        tcReport[9] = (byte)((int)((this.Settings.RightMask / 100) * Utility.MAX_UINT16) >> 8);

                        TelreroUSB.Instance.WriteFeatureReport(tcReport);
                    }
                    this.SaveSettingsProgress = (int)ESaveSettingsResult.Confidence;

                    Thread.Sleep(50);

                    // From firmware 5.3 on, a TouchTransform report carries either a 3x3 matrix or
                    // separate gains and offsets, in nine 32-bit slots starting at byte 4.
                    if (version >= 5.3)
                    {
                        Int32 writeValue;
                        Thread.Sleep(50);
                        byte[] txReport = new byte[OutFeatureReport.TouchTransform.GetLength()];
                        txReport[0] = (byte)OutFeatureReport.TouchTransform;
                        // touch transform mode
                        txReport[1] = Convert.ToByte(this.Settings.SelectedTouchTransformMode);
                        // mac transform enable
                        txReport[2] = Convert.ToByte(this.Settings.TouchMacTransformEnable);
                        // screen rotation
                        txReport[3] = (byte)this.Settings.ScreenRotation;
                        // transform matrix mode
                        if (this.Settings.SelectedTouchTransformMode == false)
                        {
                            // m11
                            writeValue = (Int32)(this.Settings.M11 * this.Settings.TransformMatrixMultiplier);
                            // Each matrix entry is scaled, truncated toward zero to an Int32 and
                            // written low byte first in two's complement; for example, with a
                            // multiplier of 1000, 1.5 gives 1500, which is sent as DC 05 00 00,
                            // and -1 is sent as FF FF FF FF.
                            txReport[4] = (byte)(writeValue & 0xff);
                            txReport[5] = (byte)((writeValue >> 8) & 0xff);
                            txReport[6] = (byte)((writeValue >> 16) & 0xff);
                            txReport[7] = (byte)((writeValue >> 24) & 0xff);
                            // m12
                            writeValue = (Int32)(this.Settings.M12 * this.Settings.TransformMatrixMultiplier);
                            txReport[8] = (byte)(writeValue & 0xff);
                            txReport[9] = (byte)((writeValue >> 8) & 0xff);
                            txReport[10] = (byte)((writeValue >> 16) & 0xff);
                            txReport[11] = (byte)((writeValue >> 24) & 0xff);
                            // m13
                            writeValue = (Int32)(this.Settings.M13 * this.Settings.TransformMatrixMultiplier);
                            txReport[12] = (byte)(writeValue & 0xff);
                            txReport[13] = (byte)((writeValue >> 8) & 0xff);
                            txReport[14] = (byte)((writeValue >> 16) & 0xff);
                            txReport[15] = (byte)((writeValue >> 24) & 0xff);
                            // m21
                            writeValue = (Int32)(this.Settings.M21 * this.Settings.TransformMatrixMultiplier);
                            txReport[16] = (byte)(writeValue & 0xff);
                            txReport[17] = (byte)((writeValue >> 8) & 0xff);
                            txReport[18] = (byte)((writeValue >> 16) & 0xff);
                            txReport[19] = (byte)((writeValue >> 24) & 0xff);
                            // m22
                            writeValue = (Int32)(this.Settings.M22 * this.Settings.TransformMatrixMultiplier);
                            txReport[20] = (byte)(writeValue & 0xff);
                            txReport[21] = (byte)((writeValue >> 8) & 0xff);
                            txReport[22] = (byte)((writeValue >> 16) & 0xff);
                            txReport[23] = (byte)((writeValue >> 24) & 0xff);
                            // m23
                            writeValue = (Int32)(this.Settings.M23 * this.Settings.TransformMatrixMultiplier);
                            txReport[24] = (byte)(writeValue & 0xff);
                            txReport[25] = (byte)((writeValue >> 8) & 0xff);
                            txReport[26] = (byte)((writeValue >> 16) & 0xff);
                            txReport[27] = (byte)((writeValue >> 24) & 0xff);
                            // m31
                            writeValue = (Int32)(this.Settings.M31 * this.Settings.TransformMatrixMultiplier);
                            txReport[28] = (byte)(writeValue & 0xff);
                            txReport[29] = (byte)((writeValue >> 8) & 0xff);
                            txReport[30] = (byte)((writeValue >> 16) & 0xff);
                            txReport[31] = (byte)((writeValue >> 24) & 0xff);
                            // m32
                            writeValue = (Int32)(this.Settings.M32 * this.Settings.TransformMatrixMultiplier);
                            txReport[32] = (byte)(writeValue & 0xff);
                            txReport[33] = (byte)((writeValue >> 8) & 0xff);
                            txReport[34] = (byte)((writeValue >> 16) & 0xff);
                            txReport[35] = (byte)((writeValue >> 24) & 0xff);
                            // m33
                            writeValue = (Int32)(this.Settings.M33 * this.Settings.TransformMatrixMultiplier);
                            txReport[36] = (byte)(writeValue & 0xff);
                            txReport[37] = (byte)((writeValue >> 8) & 0xff);
                            txReport[38] = (byte)((writeValue >> 16) & 0xff);
                            txReport[39] = (byte)((writeValue >> 24) & 0xff);
                        }
                        else
                        {
                            // gainX
                            writeValue = (Int32)(this.Settings.TouchPositionGainX * this.Settings.GainMultiplier);
                            txReport[4] = (byte)(writeValue & 0xff);
                            txReport[5] = (byte)((writeValue >> 8) & 0xff);
                            txReport[6] = (byte)((writeValue >> 16) & 0xff);
                            txReport[7] = (byte)((writeValue >> 24) & 0xff);
                            // gainXX
                            writeValue = 0;
                            txReport[8] = (byte)(writeValue & 0xff);
                            txReport[9] = (byte)((writeValue >> 8) & 0xff);
                            txReport[10] = (byte)((writeValue >> 16) & 0xff);
                            txReport[11] = (byte)((writeValue >> 24) & 0xff);
                            // offetX
                            writeValue =
                                (Int32)(this.Settings.TouchPositionOffsetX * this.Settings.OffsetMultiplier);
                            txReport[12] = (byte)(writeValue & 0xff);
                            txReport[13] = (byte)((writeValue >> 8) & 0xff);
                            txReport[14] = (byte)((writeValue >> 16) & 0xff);
                            txReport[15] = (byte)((writeValue >> 24) & 0xff);
                            // offsetXX
                            writeValue = 0;
                            txReport[16] = (byte)(writeValue & 0xff);
                            txReport[17] = (byte)((writeValue >> 8) & 0xff);
                            txReport[18] = (byte)((writeValue >> 16) & 0xff);
                            txReport[19] = (byte)((writeValue >> 24) & 0xff);
                            // gainY
                            writeValue = (Int32)(this.Settings.TouchPositionGainY * this.Settings.GainMultiplier);
                            txReport[20] = (byte)(writeValue & 0xff);
                            txReport[21] = (byte)((writeValue >> 8) & 0xff);
                            txReport[22] = (byte)((writeValue >> 16) & 0xff);
                            txReport[23] = (byte)((writeValue >> 24) & 0xff);
                            // offsetY
                            writeValue =
                                (Int32)(this.Settings.TouchPositionOffsetY * this.Settings.OffsetMultiplier);
                            txReport[24] = (byte)(writeValue & 0xff);
                            txReport[25] = (byte)((writeValue >> 8) & 0xff);
                            txReport[26] = (byte)((writeValue >> 16) & 0xff);
                            txReport[27] = (byte)((writeValue >> 24) & 0xff);
                            // These two slots are always zero in gain mode.
                            writeValue = 0;
                            txReport[28] = (byte)(writeValue & 0xff);
                            txReport[29] = (byte)((writeValue >> 8) & 0xff);
                            txReport[30] = (byte)((writeValue >> 16) & 0xff);
                            txReport[31] = (byte)((writeValue >> 24) & 0xff);
                            writeValue = 0;
                            txReport[32] = (byte)(writeValue & 0xff);
                            txReport[33] = (byte)((writeValue >> 8) & 0xff);
                            txReport[34] = (byte)((writeValue >> 16) & 0xff);
                            txReport[35] = (byte)((writeValue >> 24) & 0xff);
                            // darwin
                            writeValue = 1;
                            txReport[36] = (byte)(writeValue & 0xff);
                            txReport[37] = (byte)((writeValue >> 8) & 0xff);
                            txReport[38] = (byte)((writeValue >> 16) & 0xff);
                            txReport[39] = (byte)((writeValue >> 24) & 0xff);
                        }
                        TelreroUSB.Instance.WriteFeatureReport(txReport);
                        // Unlike the other steps, this progress value is set only when the
                        // transform report is sent.
                        this.SaveSettingsProgress = (int)ESaveSettingsResult.TouchTransform;
                    }
                    Thread.Sleep(50);

                    if (version >= 7.0)
                    {
                        // Firmware 7.0 and newer also gets the stylus and eraser report; the areas
                        // are sent as 16-bit values, low byte first.
                        usbDelayReport = new byte[OutFeatureReport.Stylus.GetLength()];
                        usbDelayReport[0] = (byte)OutFeatureReport.Stylus;
                        usbDelayReport[1] = Convert.ToByte(this.Settings.StylusEnabled);
                        usbDelayReport[2] = Convert.ToByte(this.Settings.EraserEnabled);
                        usbDelayReport[3] = (byte)(this.Settings.StylusMinArea & 0xff);
                        usbDelayReport[4] = (byte)(this.Settings.StylusMinArea >> 8);
                        usbDelayReport[5] = (byte)(this.Settings.StylusMaxArea & 0xff);
                        usbDelayReport[6] = (byte)(this.Settings.StylusMaxArea >> 8);
                        usbDelayReport[7] = (byte)(this.Settings.EraserMinArea & 0xff);
                        usbDelayReport[8] = (byte)(this.Settings.EraserMinArea >> 8);
                        usbDelayReport[9] = (byte)(this.Settings.EraserMaxArea & 0xff);
                        usbDelayReport[10] = (byte)(this.Settings.EraserMaxArea >> 8);
                        TelreroUSB.Instance.WriteFeatureReport(usbDelayReport);

                        Thread.Sleep(50);
                    }
                    this.SaveSettingsProgress = (int)ESaveSettingsResult.StylusEraser;

                    // All reports have been written at this point, so the saving flag is cleared
                    // before any popup or reboot.
                    this.SavingSettings = false;
                    // A non-default profile is announced once and then reset to Default, so the
                    // next save shows the plain message.
                    if (SettingsModel.CurrentProfile != SettingsProfile.Default.GetDescription())
                    {
                        this.InfoPopupMessage = SettingsModel.CurrentProfile + " Profile settings applied";
                        SettingsModel.CurrentProfile = SettingsProfile.Default.GetDescription();
                    }

                    // The information popup is left out when the save came from a save or reset
                    // request.
                    if (this.requestToSaveSettings == false && this.requestToResetSettings == false)
                    {
                        this.uiVisualizerService.ShowDialog("InformationPopup", this);
                    }

                    //when usb pipes need to change the USB device must be uninstalled because of
                    //Windows cache of the USB Device descriptors
                    if (usbpipes)
                    {
                        // The 2 s wait gives the device time to go through the reboot before the
                        // uninstall forces Windows to re-enumerate it; it is awaited, so the window
                        // is not frozen.
                        TelreroUSB.Instance.RequestReboot();
                        await System.Threading.Tasks.TaskEx.Delay(2000);
                        // A false result is reported to the user, but the save itself still
                        // completes, and the notification and flag clearing below still run.
                        if (TelreroUSB.Instance.UninstallDevices() == false)
                        {
                            this.InfoPopupMessage = "USB rescan was unsuccessful.";
                            this.uiVisualizerService.ShowDialog("InformationPopup", this);
                        }
                    }
                    else
                    {
                        // Without a pipe change there is no reboot, so the device is asked to
                        // recalibrate so that it uses the new values.
                        TelreroUSB.Instance.RequestCalibration();
                    }

                    // Other view models are told the save is done and are passed the current
                    // Settings.
                    Mediator.Instance.NotifyColleagues("RequestResetCompleteMessage", this.Settings);
                    // Both request flags are cleared here, so the next plain save shows its popup
                    // again.
                    this.requestToSaveSettings = false;
                    this.requestToResetSettings = false;
                }
                else
                {
                    // When the device is not connected, the method returns before the final Set,
                    // so savingSettingsEvent keeps whatever state it had.
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the writes or from SaveSettingsAsync is shown to the user,
                // and control then falls through to set the event.
                this.messageBoxService.ShowInformation(ex.ToString());
            }
            this.savingSettingsEvent.Set();
        }

        /// <summary>
        /// Builds the touch calibration view model on a thread-pool thread. Until that finishes,
        /// touchCalibrationVM keeps its earlier value.
        /// </summary>
        private async void LoadTouchScreenVM(object args)
        {
            await System.Threading.Tasks.TaskEx.Run(
                () => { this.touchCalibrationVM = new TouchCalibrationViewModel(this.uiVisualizerService, this.messageBoxService, Settings.ScreenCalibrationMargin, false); });
        }

        /// <summary>
        /// Runs ConnectToTelreroUSB on a thread-pool thread so the caller is not blocked; as an
        /// async void method, its caller cannot await it.
        /// </summary>
        private async void RunBackgroundWork()
        {
            await System.Threading.Tasks.TaskEx.Run(new Action(this.ConnectToTelreroUSB));
        }

        /// <summary>
        /// Calibration starts only when ResetTransforms reports true, and it uses the
        /// touchCalibrationVM built by LoadTouchScreenVM.
        /// </summary>
        private async void ResetTransformMatrixAsync(SettingsModel sm)
        {
            if (await this.ResetTransforms(sm))
            {
                this.touchCalibrationVM.StartCalibrationCommand.Execute(null);
            }
        }

        /// <summary>
        /// Stylus calibration starts only when the touch-rejection check returns false; otherwise
        /// the user is told to turn touch rejection off first.
        /// </summary>
        private async void OnResetStylusCommand(object args)
        {
            if (await this.LoadTouchRejectionDataAsync() == false)
                this.stylusCalibrationVM.StartCalibrationCommand.Execute(args);
            else
            {
                this.InfoPopupMessage = "Device Touch Rejection is enabled. Please turn off Touch Rejection before calibration.";
                this.uiVisualizerService.ShowDialog("OkPopup", this);
            }
        }

        /// <summary>
        /// Shows the serial-input Metro dialog on the main window, and InputSerialShowing is true
        /// while that is in progress.
        /// </summary>
        private async void SendInputSerialMessage(object args)
        {
            MainWindow parent = this.ViewAwareStatusService.View as MainWindow;
            parent.MetroDialogOptions.ColorScheme = MetroDialogColorScheme.Theme;
            this.InputSerialShowing = true;

            // The dialog comes from the window's resources; if it is missing, nothing is shown and
            // InputSerialShowing stays true.
            BaseMetroDialog dialog = (BaseMetroDialog)parent.Resources["CustomDialogTest"];
            if (dialog != null)
            {
                await parent.ShowMetroDialogAsync(dialog);

                // The flag is cleared only after ShowMetroDialogAsync's task completes.
                this.InputSerialShowing = false;
            }
        }
    }
}
