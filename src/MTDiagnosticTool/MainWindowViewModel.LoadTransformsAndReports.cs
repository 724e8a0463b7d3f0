/*
 * Loads device settings by asking the touch device for one feature report at a time and waiting
 * for an acknowledgement. Each report helper first puts a fresh TaskCompletionSource in
 * readAckEvent. It then sends a request when its readiness flag is set and waits up to TIMEOUT. It
 * attaches its buffer only to an Ok acknowledgement whose Id equals currentReadAcknowledgeId, so
 * callers must set that field first. LoadTransformsAndRegionsMaskAsync follows that order itself:
 * it retries the transform read and then the region-mask read, and unpacks their bytes into
 * Settings and the region properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using Telrero.USBLib;
using Cinch;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MEFedMVVM.ViewModelLocator;

namespace MTDiagnosticTool
{
    /// <summary>  
    /// Simple main window ViewModel  
    /// </summary>  
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Load Settings

        /// <summary>
        /// Reads the transform report, then the region-mask report, each up to RETRYCOUNT times or
        /// until cancelled. Returns false and shows a dialog when a read does not end in Ok;
        /// returns true without reading masks when is720Ready is false.
        /// </summary>
        private async Task<bool> LoadTransformsAndRegionsMaskAsync()
        {
            int retry = 0;
            // The report helpers compare an acknowledgement's Id with this field, so it is set
            // before each read loop and changed again before the region-mask loop.
            currentReadAcknowledgeId = (int)InFeatureReport.TouchTransform;
            AcknowledgeState state = AcknowledgeState.Idle;
            AcknowledgeEventArgs ack = new AcknowledgeEventArgs();
            retry = 0;
            // The check retry++ < RETRYCOUNT allows at most RETRYCOUNT attempts: with RETRYCOUNT 3
            // it sees 0, 1 and 2 and stops at 3. The loop also ends on the first Ok or once token
            // is cancelled.
            while (retry++ < RETRYCOUNT && state != AcknowledgeState.Ok && !token.IsCancellationRequested)
            {
                // The last acknowledgement is kept so that its Data can be decoded after the loop.
                ack = await LoadTransformsEx();
                state = ack.State;
            }

            // This also covers the case where cancellation stopped the loop before any attempt,
            // because state then stays Idle.
            if (state != AcknowledgeState.Ok)
            {
                // On failure SavingSettings is cleared and the last state, such as Timeout, is
                // shown in the dialog before returning false. No setting has been changed at this
                // point.
                SavingSettings = false;
                InfoPopupMessage = string.Format("Load Settings \nTransforms Data Failed. \n{0}", state.ToString());
                ShowInfoDialogFromAsync(null);
                return false;
            }

            // Byte 1 selects the mode and byte 2 the Mac transform flag; any nonzero byte converts
            // to true.
            Settings.SelectedTouchTransformMode = Convert.ToBoolean(ack.Data[1]);
            Settings.TouchMacTransformEnable = Convert.ToBoolean(ack.Data[2]);
            Settings.ScreenRotation = (ScreenOrientation)ack.Data[3];
            // Byte 3 is stored as ScreenRotation whatever its value. Only values 0 to 3 are used
            // to index ScreenRotationList, so a value of 4 or more leaves CurrentScreenRotation
            // unchanged.
            if (ack.Data[3] < 4)
            {
                CurrentScreenRotation = ScreenRotationList[(byte)Settings.ScreenRotation];
            }

            if (!Settings.SelectedTouchTransformMode)
            {
                // Each matrix entry is a little-endian 32-bit value of four bytes, and the nine
                // entries fill bytes 4 to 39 in the order M11 to M33. The top byte shifted by 24
                // lands in the int sign bit, so FF FF FF FF sums to 255 + 65280 + 16711680 -
                // 16777216 = -1 and values read as signed. Each sum is then divided by
                // TransformMatrixMultiplier.
                Settings.M11 = (ack.Data[4] + (ack.Data[5] << 8) + (ack.Data[6] << 16) + (ack.Data[7] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M12 = (ack.Data[8] + (ack.Data[9] << 8) + (ack.Data[10] << 16) + (ack.Data[11] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M13 = (ack.Data[12] + (ack.Data[13] << 8) + (ack.Data[14] << 16) + (ack.Data[15] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M21 = (ack.Data[16] + (ack.Data[17] << 8) + (ack.Data[18] << 16) + (ack.Data[19] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M22 = (ack.Data[20] + (ack.Data[21] << 8) + (ack.Data[22] << 16) + (ack.Data[23] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M23 = (ack.Data[24] + (ack.Data[25] << 8) + (ack.Data[26] << 16) + (ack.Data[27] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M31 = (ack.Data[28] + (ack.Data[29] << 8) + (ack.Data[30] << 16) + (ack.Data[31] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M32 = (ack.Data[32] + (ack.Data[33] << 8) + (ack.Data[34] << 16) + (ack.Data[35] << 24)) / Settings.TransformMatrixMultiplier;
                Settings.M33 = (ack.Data[36] + (ack.Data[37] << 8) + (ack.Data[38] << 16) + (ack.Data[39] << 24)) / Settings.TransformMatrixMultiplier;
                // UpdateTransformScreen runs only after all nine entries are written, so it sees
                // the whole matrix.
                Settings.UpdateTransformScreen();
            }
            else
            {
                // Gain/offset mode reads only four values of the same 4-byte little-endian form,
                // at bytes 4, 12, 20 and 24. Gains are divided by GainMultiplier and offsets by
                // OffsetMultiplier.
                Settings.TouchPositionGainX = (ack.Data[4] + (ack.Data[5] << 8) + (ack.Data[6] << 16) + (ack.Data[7] << 24)) / Settings.GainMultiplier;
                Settings.TouchPositionOffsetX = (ack.Data[12] + (ack.Data[13] << 8) + (ack.Data[14] << 16) + (ack.Data[15] << 24)) / Settings.OffsetMultiplier;
                Settings.TouchPositionGainY = (ack.Data[20] + (ack.Data[21] << 8) + (ack.Data[22] << 16) + (ack.Data[23] << 24)) / Settings.GainMultiplier;
                Settings.TouchPositionOffsetY = (ack.Data[24] + (ack.Data[25] << 8) + (ack.Data[26] << 16) + (ack.Data[27] << 24)) / Settings.OffsetMultiplier;
            }

            // Without is720Ready the region properties keep their current values and the transform
            // result alone counts as success.
            if (!is720Ready)
            {
                return true;
            }

            // Switching the expected Id and resetting state, ack and retry gives the mask read its
            // own full retry budget and its own failure message.
            currentReadAcknowledgeId = (int)InFeatureReport.RegionsMask;
            state = AcknowledgeState.Idle;
            ack = new AcknowledgeEventArgs();
            retry = 0;
            while (retry++ < RETRYCOUNT && state != AcknowledgeState.Ok && !token.IsCancellationRequested)
            {
                ack = await LoadRegionsMaskEx();
                state = ack.State;
            }

            if (state != AcknowledgeState.Ok)
            {
                SavingSettings = false;
                InfoPopupMessage = string.Format("Load Settings \nRegions Mask Data Failed. \n{0}", state.ToString());
                ShowInfoDialogFromAsync(null);
                return false;
            }

            // Bits 0 to 3 of byte 1 enable regions 1 to 4. For example, 0x05 enables regions 1 and
            // 3 and disables regions 2 and 4.
            byte regions = ack.Data[1];
            RegionEnabled1 = (regions & 1) != 0;
            RegionEnabled2 = (regions & 2) != 0;
            RegionEnabled3 = (regions & 4) != 0;
            RegionEnabled4 = (regions & 8) != 0;
            // Each region uses eight bytes as four byte pairs in the order top, bottom, left,
            // right. Region 1 uses bytes 2 to 9 and region 4 uses bytes 26 to 33. Each pair is
            // passed to Utility.DataToScreenMask in ascending byte order.
            RegionMaskTop1 = Utility.DataToScreenMask(ack.Data[2], ack.Data[3]);
            RegionMaskBottom1 = Utility.DataToScreenMask(ack.Data[4], ack.Data[5]);
            RegionMaskLeft1 = Utility.DataToScreenMask(ack.Data[6], ack.Data[7]);
            RegionMaskRight1 = Utility.DataToScreenMask(ack.Data[8], ack.Data[9]);
            RegionMaskTop2 = Utility.DataToScreenMask(ack.Data[10], ack.Data[11]);
            RegionMaskBottom2 = Utility.DataToScreenMask(ack.Data[12], ack.Data[13]);
            RegionMaskLeft2 = Utility.DataToScreenMask(ack.Data[14], ack.Data[15]);
            RegionMaskRight2 = Utility.DataToScreenMask(ack.Data[16], ack.Data[17]);
            RegionMaskTop3 = Utility.DataToScreenMask(ack.Data[18], ack.Data[19]);
            RegionMaskBottom3 = Utility.DataToScreenMask(ack.Data[20], ack.Data[21]);
            RegionMaskLeft3 = Utility.DataToScreenMask(ack.Data[22], ack.Data[23]);
            RegionMaskRight3 = Utility.DataToScreenMask(ack.Data[24], ack.Data[25]);
            RegionMaskTop4 = Utility.DataToScreenMask(ack.Data[26], ack.Data[27]);
            RegionMaskBottom4 = Utility.DataToScreenMask(ack.Data[28], ack.Data[29]);
            RegionMaskLeft4 = Utility.DataToScreenMask(ack.Data[30], ack.Data[31]);
            RegionMaskRight4 = Utility.DataToScreenMask(ack.Data[32], ack.Data[33]);
            return true;
        }

        private async Task<AcknowledgeEventArgs> LoadWaterReportAsync()
        {
            // A new source replaces readAckEvent before the request, so the task awaited here is
            // one completed after this point, not a source left over from an earlier read.
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            // Byte 0 carries the report id, and the buffer is sized by the Input report length.
            byte[] data = new byte[InFeatureReport.Input.GetLength()];
            // When is650Ready is false no request is sent, but the wait still runs. Unless
            // readAckEvent is completed elsewhere, the result is then a Timeout.
            if (is650Ready)
            {
                data[0] = (byte)InFeatureReport.Water;
                TelreroUSB.Instance.ReadFeatureReportEx(data);
            }

            // The wait lasts up to TIMEOUT milliseconds. The task status is checked
            // afterwards rather than relying on the awaited value.
            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            // Any status other than RanToCompletion, including a wait cut off at TIMEOUT, becomes
            // a Timeout acknowledgement for the Water id with null Data.
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.Water, AcknowledgeState.Timeout, null);
            }

            // The buffer passed to ReadFeatureReportEx becomes Data only for an Ok acknowledgement
            // whose Id equals currentReadAcknowledgeId. Any other acknowledgement is returned with
            // the Data it already has.
            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        /// <summary>
        /// Uses the same request-and-wait steps as LoadWaterReportAsync, gated on Is1040Ready and
        /// using the USBMirror id.
        /// </summary>
        private async Task<AcknowledgeEventArgs> LoadUsbMirrorReportAsync()
        {
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            byte[] data = new byte[InFeatureReport.Input.GetLength()];
            if (Is1040Ready)
            {
                data[0] = (byte)InFeatureReport.USBMirror;
                TelreroUSB.Instance.ReadFeatureReportEx(data);
            }

            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.USBMirror, AcknowledgeState.Timeout, null);
            }

            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        /// <summary>
        /// Uses the same steps, gated on Is1040Ready and using the VirtualButtons id.
        /// </summary>
        private async Task<AcknowledgeEventArgs> LoadVirtualButtonReportAsync()
        {
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            byte[] data = new byte[InFeatureReport.Input.GetLength()];
            if (Is1040Ready)
            {
                data[0] = (byte)InFeatureReport.VirtualButtons;
                TelreroUSB.Instance.ReadFeatureReportEx(data);
            }

            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.VirtualButtons, AcknowledgeState.Timeout, null);
            }

            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        /// <summary>
        /// Uses the same steps, gated on is741Ready and using the StylusShadows id.
        /// </summary>
        private async Task<AcknowledgeEventArgs> LoadStylusShadowsReportAsync()
        {
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            byte[] data = new byte[InFeatureReport.Input.GetLength()];
            if (is741Ready)
            {
                data[0] = (byte)InFeatureReport.StylusShadows;
                TelreroUSB.Instance.ReadFeatureReportEx(data);
            }

            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.StylusShadows, AcknowledgeState.Timeout, null);
            }

            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        /// <summary>
        /// Uses the literal report id 9 both in the request byte and in the Timeout result, gated
        /// on is650Ready.
        /// </summary>
        private async Task<AcknowledgeEventArgs> LoadStylusReportAsync()
        {
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            byte[] data = new byte[InFeatureReport.Input.GetLength()];
            if (is650Ready)
            {
                data[0] = 9;
                TelreroUSB.Instance.ReadFeatureReportEx(data);
            }

            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs(9, AcknowledgeState.Timeout, null);
            }

            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        private async Task<AcknowledgeEventArgs> LoadTouchModesReportAsync()
        {
            readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            Task<AcknowledgeEventArgs> ackTask = readAckEvent.Task;
            // The buffer starts at the TouchModes report length, which is the size the
            // ReadFeatureReport path below sends.
            byte[] data = new byte[InFeatureReport.TouchModes.GetLength()];
            if (Is530Ready)
            {
                data[0] = (byte)InFeatureReport.TouchModes;
                // With Is650Ready the buffer is replaced by one of Input length and sent through
                // ReadFeatureReportEx. That replacement is the buffer later attached as Data.
                if (Is650Ready)
                {
                    data = new byte[InFeatureReport.Input.GetLength()];
                    data[0] = (byte)InFeatureReport.TouchModes;
                    TelreroUSB.Instance.ReadFeatureReportEx(data);
                }
                else
                {
                    data[0] = (byte)InFeatureReport.TouchModes;
                    // A device that is Is530Ready but not Is650Ready gets ReadFeatureReport with
                    // the shorter TouchModes-sized buffer.
                    TelreroUSB.Instance.ReadFeatureReport(data);
                }
            }

            await Utility.TimeoutAfter(ackTask, TIMEOUT);
            if (ackTask.Status != TaskStatus.RanToCompletion)
            {
                return new AcknowledgeEventArgs((int)InFeatureReport.TouchModes, AcknowledgeState.Timeout, null);
            }

            // As in the other helpers, Data is attached only when an Ok acknowledgement's Id
            // matches currentReadAcknowledgeId.
            if (readAckEvent.Task.Result.State == AcknowledgeState.Ok && readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
            {
                readAckEvent.Task.Result.Data = data;
            }
            return readAckEvent.Task.Result;
        }

        #endregion
    }
}
