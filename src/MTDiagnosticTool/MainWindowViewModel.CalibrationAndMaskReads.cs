using System;
using System.Globalization;
using System.Threading.Tasks;

using Telrero.USBLib;
using Cinch;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Applies the default settings to the system
        /// </summary>
        private async Task ApplyDefaults()
        {
            // The settings are saved only if loading was not cancelled, so a cancelled load never
            // overwrites stored settings with partial values.
            await this.LoadTransformsAndRegionsMaskAsync();
            if (!this.token.IsCancellationRequested)
            {
                await this.SaveSettingsAsync("Default settings applied");
                // The profile name is assigned only when it differs, which avoids a needless
                // change notification.
                if (SettingsModel.CurrentProfile != SettingsProfile.Default.GetDescription())
                {
                    SettingsModel.CurrentProfile = SettingsProfile.Default.GetDescription();
                }
            }
        }

        /// <summary>
        /// Resets the transforms.
        /// </summary>
        /// <param name="sm">The SettingsModel containing the transform values to save.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result is the <see cref="bool"/></returns>
        /// <remarks>The reset transform functions is intended to reset the transform back to factory as desired</remarks>
        private async Task<bool> ResetTransforms(SettingsModel sm)
        {
            int count = 0;
            AcknowledgeState state = AcknowledgeState.Idle;
            double revision = 0d;

            // The revision string is parsed with the invariant culture so a value such as "5.3"
            // reads the same on systems that use a comma as the decimal separator; an unparsable
            // revision or one below 5.3 skips the reset and returns false without a message.
            if (double.TryParse(TelreroUSB.Instance.RevisionNumber, NumberStyles.Any, CultureInfo.InvariantCulture, out revision) && revision >= 5.3)
            {
                // The write id is set before the loop so the acknowledgement handler can match
                // replies to this transform write.
                this.currentWriteAcknowledgeId = WriteAcknowledgeId.Transform;
                // Saving is retried until it succeeds, cancellation is requested or RETRYCOUNT
                // attempts are used.
                while (count < RETRYCOUNT && !(state == AcknowledgeState.Ok || this.token.IsCancellationRequested))
                {
                    state = await this.WriteTouchPositionSettings(sm);
                    count++;
                }

                // Cancellation also leaves the state other than Ok, so a cancelled reset
                // shows the failure dialog too.
                if (state != AcknowledgeState.Ok)
                {
                    this.InfoPopupMessage = string.Format("Reset Transforms \nFailed. \n{0}", state.ToString());
                    this.ShowInfoDialogFromAsync(null);
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the calibration ex async.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result is the <see cref="AcknowledgeEventArgs"/></returns>
        private async Task<AcknowledgeEventArgs> LoadCalibrationExAsync()
        {
            // A fresh TaskCompletionSource is created before the report is requested so that an
            // acknowledgement raised by the read lands on this call's task; creating it after the
            // read could let an early acknowledgement complete the previous, already abandoned
            // source.
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            byte[] statusReport = new byte[InFeatureReport.CalibrationDataEx.GetLength()];
            if (this.Is650Ready)
            {
                // From the 650 level on, the request goes through the extended read with a
                // Command-sized buffer; the first byte still selects which report is wanted.
                statusReport = new byte[InFeatureReport.Input.GetLength()];
                statusReport[0] = (byte)InFeatureReport.CalibrationDataEx;
                TelreroUSB.Instance.ReadFeatureReportEx(statusReport);
            }
            else
            {
                statusReport[0] = (byte)InFeatureReport.CalibrationDataEx;
                TelreroUSB.Instance.ReadFeatureReport(statusReport);
            }

            // The wait lasts up to TIMEOUT milliseconds; a task that has not run to completion by
            // then is reported as Timeout.
            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.CalibrationDataEx, AcknowledgeState.Timeout, null);
            }

            // The buffer is attached only when the acknowledgement succeeded and carries the id
            // this view model is currently waiting for, so a late or unrelated acknowledgement
            // never hands back this buffer as its data.
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                 this.readAckEvent.Task.Result.Data = statusReport;
            }

            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Loads the masks ex from the doc
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result is the <see cref="AcknowledgeEventArgs"/></returns>
        private async Task<AcknowledgeEventArgs>  LoadScreenMaskEx()
        {
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            byte[] statusReport = new byte[InFeatureReport.ScreenMask.GetLength()];
            // Below the 500 level no read is issued at all, so the wait always runs out and the
            // caller sees Timeout with id 6.
            if (this.Is500Ready)
            {
                statusReport[0] = (byte)InFeatureReport.ScreenMask;
                if (this.Is650Ready)
                {
                    statusReport = new byte[InFeatureReport.Input.GetLength()];
                    statusReport[0] = (byte)InFeatureReport.ScreenMask;
                    TelreroUSB.Instance.ReadFeatureReportEx(statusReport);
                }
                else
                {
                    statusReport[0] = (byte)InFeatureReport.ScreenMask;
                    TelreroUSB.Instance.ReadFeatureReport(statusReport);
                }
            }

            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.ScreenMask, AcknowledgeState.Timeout, null);
            }
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                       this.readAckEvent.Task.Result.Data = statusReport;
            }
            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Loads the transforms ex.
        /// </summary>
        /// <returns></returns>
        private async Task<AcknowledgeEventArgs> LoadTransformsEx()
        {
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            byte[] statusReport = new byte[InFeatureReport.TouchTransform.GetLength()];
            statusReport[0] = (byte)InFeatureReport.TouchTransform;
            // Below the 530 level nothing is sent and the call ends in Timeout with id 8 after
            // the wait.
            if (this.Is530Ready)
            {
                if (this.Is650Ready)
                {
                    statusReport = new byte[InFeatureReport.Input.GetLength()];
                    statusReport[0] = (byte)InFeatureReport.TouchTransform;
                    TelreroUSB.Instance.ReadFeatureReportEx(statusReport);
                }
                else
                {
                    statusReport[0] = (byte)InFeatureReport.TouchTransform;
                    TelreroUSB.Instance.ReadFeatureReport(statusReport);
                }

            }

            await Utility.TimeoutAfter(t, TIMEOUT);

            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.TouchTransform, AcknowledgeState.Timeout, null);
            }
          
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                 this.readAckEvent.Task.Result.Data = statusReport;
            }
            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Loads the touch rejection data
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result is the <see cref="bool"/></returns>
        private async Task<bool> LoadTouchRejectionDataAsync()
        {        
            AcknowledgeEventArgs r = new AcknowledgeEventArgs();
            this.currentReadAcknowledgeId = ReadAcknowledgeId.TouchRejection;
            AcknowledgeState state = AcknowledgeState.Idle;
            int count = 0;
            // Reads are retried up to RETRYCOUNT times and stop early on success or cancellation,
            // so the state after the loop may be Idle, Timeout or a device failure.
            while (count < RETRYCOUNT && (state != AcknowledgeState.Ok && !this.token.IsCancellationRequested))
            {
                r = await this.LoadCalibrationExAsync();
                state = r.State;
                count++;
            }

            if (state != AcknowledgeState.Ok)
            {
                this.InfoPopupMessage = string.Format("Load Settings \nTouch Rejection Data Failed. \n{0}", state.ToString());
                this.ShowInfoDialogFromAsync(null);
                // On failure the setting is left unchanged and false is returned, the same value
                // as a disabled flag, so callers cannot tell the two apart from the result.
                return  false;
            }
            // Only bit 0 of the second byte holds the enable flag; for example a byte of 0x03
            // gives true and 0x02 gives false.
            bool retVal = Convert.ToBoolean(r.Data[1] & 0x01);
            this.Settings.TouchRejectEnable = retVal;
            return retVal;
        }

        /// <summary>
        /// Loads the touch rejection ex.
        /// </summary>
        /// <returns></returns>
        private async Task<AcknowledgeEventArgs> LoadTouchRejectionEx()
        {
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            byte[] statusReport = new byte[InFeatureReport.CalibrationDataEx.GetLength()];
            // Below the 401 level nothing is sent and the call ends in Timeout with id 4 after
            // the wait.
            if (this.Is401Ready)
            {
                statusReport[0] = (byte)InFeatureReport.CalibrationDataEx;
                if (this.Is650Ready)
                {
                    statusReport = new byte[InFeatureReport.Input.GetLength()];
                    statusReport[0] = (byte)InFeatureReport.CalibrationDataEx;
                    TelreroUSB.Instance.ReadFeatureReportEx(statusReport);
                }
                else
                {
                    statusReport[0] = (byte)InFeatureReport.CalibrationDataEx;
                    TelreroUSB.Instance.ReadFeatureReport(statusReport);
                }
            }

            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.CalibrationDataEx, AcknowledgeState.Timeout, null);
            }
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                this.readAckEvent.Task.Result.Data = statusReport;
            }
            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Loads the regions mask ex.
        /// </summary>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation. The task result is the <see cref="AcknowledgeEventArgs"/></returns>
        private async Task<AcknowledgeEventArgs> LoadRegionsMaskEx()
        {
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            // The regions mask report is always requested through the extended read, with no
            // firmware-level check.
            byte[] statusReport = new byte[InFeatureReport.Input.GetLength()];
            statusReport[0] = (byte)InFeatureReport.RegionsMask;
            TelreroUSB.Instance.ReadFeatureReportEx(statusReport);

            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.RegionsMask, AcknowledgeState.Timeout, null); 
            }
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                 this.readAckEvent.Task.Result.Data = statusReport;
            }
            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Steps of the legacy save, as SaveSettingsProgress shows them.
        /// </summary>
        private enum ESaveSettingsResult
        {
            USBPipes = 1,
            Filters,
            Confidence,
            TouchTransform,
            StylusEraser
        }

        /// <summary>
        /// Ids the device acknowledges a read with: the number of the report read.
        /// </summary>
        private static class ReadAcknowledgeId
        {
            public const int TouchRejection = (int)InFeatureReport.CalibrationDataEx;
        }

        /// <summary>
        /// Ids the device acknowledges a write with: the number of the report written.
        /// </summary>
        private static class WriteAcknowledgeId
        {
            public const int Transform = (int)OutFeatureReport.TouchTransform;
            public const int ScreenMasks = (int)OutFeatureReport.ScreenMask;
        }

        /// <summary>
        /// Reads report 3 (boot delay, new touch delay, shadow and filter values, compiler
        /// options in byte 12), as LoadCalibrationExAsync reads report 4.
        /// </summary>
        private async Task<AcknowledgeEventArgs> LoadCalibrationAsync()
        {
            this.readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.readAckEvent.Task;
            byte[] statusReport = new byte[InFeatureReport.CalibrationData.GetLength()];
            statusReport[0] = (byte)InFeatureReport.CalibrationData;
            if (this.Is650Ready)
            {
                statusReport = new byte[InFeatureReport.Input.GetLength()];
                statusReport[0] = (byte)InFeatureReport.CalibrationData;
                TelreroUSB.Instance.ReadFeatureReportEx(statusReport);
            }
            else
            {
                TelreroUSB.Instance.ReadFeatureReport(statusReport);
            }

            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.CalibrationData, AcknowledgeState.Timeout, null);
            }
            if (this.readAckEvent.Task.Result.State == AcknowledgeState.Ok && this.readAckEvent.Task.Result.Id == this.currentReadAcknowledgeId)
            {
                this.readAckEvent.Task.Result.Data = statusReport;
            }
            return this.readAckEvent.Task.Result;
        }

        /// <summary>
        /// Reads the device's settings, which end in its touch boundary: the screen masks,
        /// transforms and touch regions.
        /// </summary>
        private async Task<bool> LoadTouchBoundaryAsync(object args)
        {
            return await this.LoadSettingsAsync(true);
        }

        /// <summary>
        /// Firmware before 7.16 is read block by block in the same way, as far as its revision
        /// answers; below 6.5, where that load stops before the stylus block, the screen masks
        /// with the touch confidence, then the transforms (from 6.0) are read with the legacy
        /// readers. The pipes read are the device's own, so they are not left dirty.
        /// </summary>
        private async Task<bool> LoadSettingsLegacyTaskAsync()
        {
            if (!await this.LoadSettingsAsync(true))
            {
                return false;
            }
            if (!this.Is650Ready)
            {
                this.Settings.UsbPipesDirty = false;
                await this.LoadLegacyScreenMask(true);
                if (this.Is530Ready)
                {
                    await this.LoadLegacyTransforms();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the screen masks (report 6) of legacy firmware into the settings, the touch
        /// confidence too when goConfidence is set.
        /// </summary>
        private async Task LoadLegacyScreenMask(bool goConfidence)
        {
            this.currentReadAcknowledgeId = (int)InFeatureReport.ScreenMask;
            AcknowledgeEventArgs ea = await this.LoadScreenMaskEx();
            if (ea.State != AcknowledgeState.Ok || ea.Data == null)
            {
                return;
            }
            if (goConfidence)
            {
                this.Settings.TouchConfidence = ea.Data[1];
            }
            this.Settings.TopMask = Utility.DataToScreenMask(ea.Data[2], ea.Data[3]);
            this.Settings.BottomMask = Utility.DataToScreenMask(ea.Data[4], ea.Data[5]);
            this.Settings.LeftMask = Utility.DataToScreenMask(ea.Data[6], ea.Data[7]);
            this.Settings.RightMask = Utility.DataToScreenMask(ea.Data[8], ea.Data[9]);
        }

        /// <summary>
        /// Reads the transforms and touch regions of legacy firmware into the settings.
        /// </summary>
        private async Task LoadLegacyTransforms()
        {
            await this.LoadTransformsAndRegionsMaskAsync();
        }

        /// <summary>
        /// Legacy defaults keep the device's screen masks and transforms: both are read into the
        /// new settings, one after the other, before these are written to the device.
        /// </summary>
        private async void DefaultSettingsLegacyAsync()
        {
            await this.LoadLegacyScreenMask(false);
            await this.LoadLegacyTransforms();

            // loaded default settings will then update the device.
            this.ExecuteSaveSettingsCommand("Default Settings Applied");
        }

        /// <summary>
        /// Repeats the setup request until it succeeds, is cancelled or the retries run out.
        /// </summary>
        /// <returns>
        /// True if the setup request was successful, otherwise false.
        /// </returns>
        public async Task<bool> RequestSetupAsync()
        {
            bool success = false;
            int count = 0;
            // The setup request is acknowledged under the ScreenMasks write id, which must be set
            // before the first attempt.
            this.currentWriteAcknowledgeId = WriteAcknowledgeId.ScreenMasks;
            while (count < RETRYCOUNT && (!success && !this.token.IsCancellationRequested))
            {
                success = await this.RequestSetupTask();
                count++;
            }
            return success;
        }

        /// <summary>
        /// Sends the setup request to the device and waits for a successful feature report.
        /// </summary>
        /// <returns>
        /// True if setup request was sent and successul, otherwise false.
        /// </returns>
        private async Task<bool> RequestSetupTask()
        {
            // The new completion source is created before the cancellation check and before the
            // request, so any acknowledgement for this request completes this task rather than an
            // earlier one.
            this.writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> t = this.writeAckEvent.Task;
            if (this.token.IsCancellationRequested) return false;


            TelreroUSB.Instance.RequestSetup();
            // Success means that an acknowledgement arrived in time and reports Ok.
            await Utility.TimeoutAfter(t, TIMEOUT);
            if (t.Status == TaskStatus.RanToCompletion)
            {
                return t.Result.State == AcknowledgeState.Ok;
            }
            return false;
        }
    }
}
