/*
 * Reads the touch controller's settings over USB into Settings, one feature-report block at a
 * time. It also wraps that read and related ones in small handlers for commands and task
 * continuations. LoadSettingsAsync holds the usbBusy flag for the whole read and first waits
 * briefly for calibration to end. It then requests each block with up to RETRYCOUNT tries and
 * unpacks its bytes into Settings fields, reading later blocks only when readiness flags such as
 * Is530Ready and Is650Ready are set. A block that still fails shows a popup built from its
 * acknowledgement state and returns false, and LoadModifiedCompleted snapshots Settings and starts
 * the upgrade only on a true result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telrero.USBLib;
using Cinch;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Disables the pop-up load command for as long as IsCalibrating is true.
        /// </summary>
        private bool LoadPopUpCommand_CanExecute()
        {
            return !this.IsCalibrating;
        }

        /// <summary>
        /// Disables the screen transform command for as long as IsCalibrating is true.
        /// </summary>
        private bool ActiveScreenTransformCommand_CanExecute()
        {
            return !this.IsCalibrating;
        }

        private void SaveSettings()
        {
            ShowInfoDialogFromAsync(this);
        }

        private void SaveSettingsAndCloseActivePopup()
        {
            // The active pop-up is closed before the info dialog is shown, and the close-and-show
            // handlers below use the same order.
            CloseActivePopUpCommand.Execute(true);
            ShowInfoDialogFromAsync(this);
        }

        private void LoadSettingsAndCloseActivePopup()
        {
            CloseActivePopUpCommand.Execute(true);
            ShowInfoDialogFromAsync(this);
        }

        private void CloseActivePopupAndShowInfo()
        {
            CloseActivePopUpCommand.Execute(true);
            ShowInfoDialogFromAsync(this);
        }

        private void CloseActivePopupAndShowInfoDialog()
        {
            CloseActivePopUpCommand.Execute(true);
            ShowInfoDialogFromAsync(this);
        }

        /// <summary>
        /// Both this and LoadModified pass true, so each of them also replaces TouchConfidence from
        /// the screen mask block.
        /// </summary>
        private Task<bool> LoadSettings()
        {
            return this.LoadSettingsAsync(true);
        }

        private void LoadSettingsCompleted(Task<bool> task)
        {
            // Runs whatever the task's result was, so setup is requested after a failed load as
            // well as after a successful one.
            RequestSetupCommand.Execute(true);
        }

        private Task<bool> LoadModified()
        {
            return this.LoadSettingsAsync(true);
        }

        private void LoadModifiedCompleted(Task<bool> task)
        {
            // Reading Result on a task that faulted rethrows its exception.
            if (task.Result)
            {
                // The loaded values are cloned into savedSettings before the upgrade starts, so
                // the snapshot holds what the device reported just before upgrading.
                this.savedSettings = Settings.Clone();
                upgradeVM.StartUpgrade();
                return;
            }
            // A false result means a block failed and has already shown its own popup, and
            // ShowError(false) runs in addition to that popup.
            ShowError(false);
        }

        private Task<bool> LoadMaskAndTransforms()
        {
            return this.LoadTransformsAndRegionsMaskAsync();
        }

        private void LoadLegacySettings()
        {
            // The returned task is not awaited, so this method returns before the legacy read
            // finishes.
            LoadSettingsLegacyAsync();
        }

        private Task<bool> UpdateTouchRejectSettings()
        {
            return this.LoadTouchRejectionDataAsync();
        }

        /// <summary>
        /// Returns true only when every block that the readiness flags select has been read. Fields
        /// are assigned block by block, so a false result leaves Settings holding whatever the
        /// earlier blocks already wrote. goConfidence decides whether TouchConfidence is taken from
        /// the screen mask block.
        /// </summary>
        public async Task<bool> LoadSettingsAsync( bool goConfidence )
        {
            if (usbBusy)
            {
                // Another transfer holds the USB link, so this returns at once with no popup and
                // no change to Settings.
                return false;
            }

            // Waits up to 6000 ms for calibration to end, and the timeout result is ignored, so
            // the load goes on even if calibration is still running. The wait comes before the
            // first await and so blocks the calling thread.
            SpinWait.SpinUntil(() => !IsCalibrating, 6000);

            // retVal is never changed below, so every successful path returns true.
            bool retVal = true;
            // usbBusy stays set until one of the return paths below clears it.
            this.usbBusy = true;
            // Each block sets currentReadAcknowledgeId to its own report and resets ackState to
            // Fail and ea to empty args before its retries. The reset stops a previous block's Ok
            // result from ending the new loop before any read is made.
            this.currentReadAcknowledgeId = (int)InFeatureReport.CalibrationData;
            AcknowledgeState ackState = AcknowledgeState.Fail;
            AcknowledgeEventArgs ea = new AcknowledgeEventArgs();
            // The loop ends on Ok, after RETRYCOUNT tries, or when cancellation is requested.
            // Cancelling leaves ackState short of Ok, so it shows the same failure popup as
            // running out of retries.
            for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
            {
                ea = await LoadCalibrationAsync();
                ackState = ea.State;
            }
            // On failure, SavingSettings is cleared, the popup text carries the acknowledgement
            // state's name and usbBusy is released before returning false, and every later block
            // repeats this pattern.
            if (ackState != AcknowledgeState.Ok)
            {
                this.SavingSettings = false;
                this.InfoPopupMessage = string.Format("Load Settings \nCalibration Data Failed. \n{0}",
                    ackState.ToString());
                ShowInfoDialogFromAsync(null);
                this.usbBusy = false;
                return false;
            }

            // Index 0 is not read in any block, and fields start at index 1.
            this.Settings.UsbBootDelay = ea.Data[1];
            this.Settings.NewTouchDelay = ea.Data[2];
            // This byte is held in tenths: 125 gives 12.5, and the int cast truncates that to 12.
            this.Settings.SeparationThreshold = (int)(ea.Data[3] / 10.0f);
            this.Settings.MaximumShadow = ea.Data[4];
            this.Settings.MinimumShadow = ea.Data[5];
            this.Settings.FilterSize = ea.Data[6];
            this.Settings.CalibrationPeriod = ea.Data[7];
            this.Settings.RecoverySpeed = ea.Data[8];
            this.Settings.FilterDepth = ea.Data[9];
            // Bytes 10 and 11 of this block are not read.
            this.Settings.CompilerOptions = (CompilerState)ea.Data[12];
            this.currentReadAcknowledgeId = (int)InFeatureReport.CalibrationDataEx;
            ackState = AcknowledgeState.Fail;
            ea = new AcknowledgeEventArgs();

            for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
            {
                ea = await LoadCalibrationExAsync();
                ackState = ea.State;
            }
            if (ackState != AcknowledgeState.Ok)
            {
                this.SavingSettings = false;
                this.InfoPopupMessage = string.Format("Load Settings \nCalibration Ex Data Failed. \n{0}",
                    ackState.ToString());
                ShowInfoDialogFromAsync(null);
                this.usbBusy = false;
                return false;
            }

            // Byte 1 is a bit field: bit 1 (0x02) gives the full-screen max-area flag and bit 0
            // (0x01) the enable flag, so a byte of 0x03 sets both.
            this.Settings.TouchRejectMaxAreaFullScreen = Convert.ToBoolean(ea.Data[1] & 0x02);
            this.Settings.TouchRejectEnable = Convert.ToBoolean(ea.Data[1] & 0x01);
            // Two-byte values arrive low byte first: Data[2]=0x34 and Data[3]=0x12 give 0x1234,
            // which is 4660.
            this.Settings.TouchRejectMinArea = (ea.Data[3] << 8) + ea.Data[2];
            this.Settings.TouchRejectMaxArea = (ea.Data[5] << 8) + ea.Data[4];

            this.Settings.AMBrightness = ea.Data[6];
            this.Settings.AMFrameTime = ea.Data[7];
            this.Settings.IMIdleTime = (ea.Data[9] << 8) + ea.Data[8];
            this.Settings.IMBrightness = ea.Data[10];
            // The byte order is the same low-byte-first order, with the two terms written the
            // other way round.
            this.Settings.IMFrameTime = ea.Data[11] + (ea.Data[12] << 8);

            // Firmware before 6.0 answers no modes block, and before 6.5 no stylus block: the
            // legacy load reads the rest of what it answers.
            if (!this.Is530Ready)
            {
                this.usbBusy = false;
                return retVal;
            }

            this.currentReadAcknowledgeId = (int)InFeatureReport.TouchModes;
            ackState = AcknowledgeState.Fail;
            ea = new AcknowledgeEventArgs();

            for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
            {
                ea = await LoadTouchModesReportAsync();
                ackState = ea.State;
            }
            if (ackState != AcknowledgeState.Ok)
            {
                this.SavingSettings = false;
                this.InfoPopupMessage = string.Format("Load Settings \nModes Data Failed. \n{0}",
                    ackState.ToString());
                ShowInfoDialogFromAsync(null);
                this.usbBusy = false;
                return false;
            }

            // In the flag fields below, any nonzero byte converts to true.
            this.Settings.MouseMode = (MouseMode)ea.Data[1];
            this.Settings.TouchWindowsEnableData = Convert.ToBoolean(ea.Data[2]);
            this.Settings.TouchWindowsEnablePipe = Convert.ToBoolean(ea.Data[3]);
            this.Settings.TouchTelreroEnableData = Convert.ToBoolean(ea.Data[4]);
            this.Settings.TouchTelreroEnablePipe = Convert.ToBoolean(ea.Data[5]);
            this.Settings.MouseEnableData = Convert.ToBoolean(ea.Data[6]);
            this.Settings.MouseEnablePipe = Convert.ToBoolean(ea.Data[7]);
            this.Settings.MouseRightClickEnable = Convert.ToBoolean(ea.Data[8]);
            this.Settings.MouseRightClickSensitivityEx = ea.Data[9];
            // The raw byte is scaled by dividing it by DeadbandMultiplier.
            this.Settings.MouseDeadBand = ea.Data[10] / this.Settings.DeadbandMultiplier;
            this.Settings.MouseMoveTrackMode = Convert.ToBoolean(ea.Data[11]);

            // Byte 13 is read only under Is1033Ready, a check that does not depend on the
            // Is650Ready exit after it, and byte 12 is not read.
            if (this.Is1033Ready) { this.Settings.HoverThreshold = Convert.ToByte(ea.Data[13]); }

            if (!this.Is650Ready)
            {
                this.usbBusy = false;
                return retVal;
            }

            this.currentReadAcknowledgeId = 9;
            ackState = AcknowledgeState.Fail;
            ea = new AcknowledgeEventArgs();

            for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
            {
                ea = await LoadStylusReportAsync();
                ackState = ea.State;
            }
            if (ackState != AcknowledgeState.Ok)
            {
                this.SavingSettings = false;

                this.InfoPopupMessage = string.Format("Load Settings \nStylus Data Failed. \n{0}",
                    ackState.ToString());
                ShowInfoDialogFromAsync(null);
                this.usbBusy = false;
                return false;
            }

            this.Settings.StylusEnabled = Convert.ToBoolean(ea.Data[1]);
            this.Settings.EraserEnabled = Convert.ToBoolean(ea.Data[2]);
            this.Settings.StylusMinArea = (ea.Data[4] << 8) + ea.Data[3];
            this.Settings.StylusMaxArea = (ea.Data[6] << 8) + ea.Data[5];
            this.Settings.EraserMinArea = (ea.Data[8] << 8) + ea.Data[7];
            this.Settings.EraserMaxArea = (ea.Data[10] << 8) + ea.Data[9];

            // The water block and the stylus shadow block are each gated only by their own flag,
            // so either one can be read without the other.
            if (this.is751Ready)
            {
                this.currentReadAcknowledgeId = (int)InFeatureReport.Water;
                ackState = AcknowledgeState.Fail;
                ea = new AcknowledgeEventArgs();
                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    ea = await LoadWaterReportAsync();
                    ackState = ea.State;
                }

                if (ackState != AcknowledgeState.Ok)
                {
                    this.SavingSettings = false;
                    this.InfoPopupMessage = string.Format("Load Settings \nWater Rejection Data Failed. \n{0}",
                        ackState.ToString());
                    ShowInfoDialogFromAsync(null);
                    this.usbBusy = false;
                    return false;
                }

                this.Settings.WaterRejectMode = (WaterRejectMode)ea.Data[1];
                this.Settings.WaterRejectAmount = Convert.ToInt32(ea.Data[2]);
                this.Settings.WaterShadowMinArea = (ea.Data[4] << 8) + ea.Data[3];
                this.Settings.WaterShadowMaxArea = (ea.Data[6] << 8) + ea.Data[5];
            }

            if (this.is741Ready)
            {
                this.currentReadAcknowledgeId = (int)InFeatureReport.StylusShadows;
                ackState = AcknowledgeState.Fail;
                ea = new AcknowledgeEventArgs();
                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    ea = await LoadStylusShadowsReportAsync();
                    ackState = ea.State;
                }

                if (ackState != AcknowledgeState.Ok)
                {
                    this.SavingSettings = false;
                    this.InfoPopupMessage = string.Format("Load Settings \nStylus Shadows Data Failed. \n{0}",
                        ackState.ToString());
                    ShowInfoDialogFromAsync(null);
                    this.usbBusy = false;
                    return false;
                }

                this.Settings.StylusShadowMinArea = (ea.Data[2] << 8) + ea.Data[1];
                this.Settings.StylusShadowMaxArea = (ea.Data[4] << 8) + ea.Data[3];
                this.Settings.EraserShadowMinArea = (ea.Data[6] << 8) + ea.Data[5];
                this.Settings.EraserShadowMaxArea = (ea.Data[8] << 8) + ea.Data[7];
                this.Settings.StylusPalmRejectionRadius = (ea.Data[10] << 8) + ea.Data[9];
                // Bytes 11 and 12 are read only under their own flags, and otherwise those
                // settings keep their previous values.
                if (this.is994Ready) this.Settings.IRFrequency = ea.Data[11];
                if (this.Is1033Ready) this.Settings.StylusUpThreshold = Convert.ToByte(ea.Data[12]);
            }

            if (this.Is401Ready)
            {
                this.currentReadAcknowledgeId = (int)InFeatureReport.ScreenMask;
                ackState = AcknowledgeState.Fail;
                ea = new AcknowledgeEventArgs();
                for (int i = 0; i < RETRYCOUNT && ackState != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    ea = await LoadScreenMaskEx();
                    ackState = ea.State;
                }

                if (ackState != AcknowledgeState.Ok)
                {
                    this.SavingSettings = false;
                    this.InfoPopupMessage = string.Format("Load Charms \nData Failed. \n{0}", ackState.ToString());
                    ShowInfoDialogFromAsync(null);
                    this.usbBusy = false;
                    return false;
                }

                // When goConfidence is false, TouchConfidence keeps its current value.
                if (goConfidence)
                {
                    this.Settings.TouchConfidence = ea.Data[1];
                }
                // The formula reduces to raw / MAX_UINT16 * 100, rounded to two decimals. A raw
                // value of 0 gives 0 and one equal to MAX_UINT16 gives 100, so each mask is a
                // percentage of the full 16-bit range.
                this.Settings.TopMask = Math.Round((1 - (double)(Utility.MAX_UINT16 - ((ea.Data[3] << 8) + ea.Data[2])) / (double)Utility.MAX_UINT16) * 100, 2);
                this.Settings.BottomMask = Math.Round((1 - (double)(Utility.MAX_UINT16 - ((ea.Data[5] << 8) + ea.Data[4])) / (double)Utility.MAX_UINT16) * 100, 2);
                this.Settings.LeftMask = Math.Round((1 - (double)(Utility.MAX_UINT16 - ((ea.Data[7] << 8) + ea.Data[6])) / (double)Utility.MAX_UINT16) * 100, 2);
                this.Settings.RightMask = Math.Round((1 - (double)(Utility.MAX_UINT16 - ((ea.Data[9] << 8) + ea.Data[8])) / (double)Utility.MAX_UINT16) * 100, 2);
            }

            // This step runs only after every earlier block has succeeded. Its failure, already
            // shown by it, ends the load as the others do.
            if (!await this.LoadTransformsAndRegionsMaskAsync())
            {
                this.usbBusy = false;
                return false;
            }

            // The flag is cleared only after every selected block and the transforms step have
            // succeeded, and a failed load leaves it as it was.
            this.Settings.UsbPipesDirty = false;

            this.usbBusy = false;

            return retVal;
        }
    }
}
