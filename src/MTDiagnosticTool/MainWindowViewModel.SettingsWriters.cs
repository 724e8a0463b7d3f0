/*
 * Turns groups of touch-controller settings from a SettingsModel into byte buffers, sends each
 * buffer as one feature report through TelreroUSB.Instance.SaveSettings, and waits for the device
 * to acknowledge it. Every writer runs the same steps: replace the shared writeAckEvent completion
 * source, return Canceled if the shared token is already cancelled, fill a buffer sized by the
 * report's GetLength, send it, then await the acknowledgement task under a TIMEOUT limit. Values
 * wider than one byte are written low byte first. All writers share writeAckEvent, so a second
 * write started before the first returns replaces the field the first reads its result from.
 */
using System;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System.ComponentModel.Composition;
using System.Windows;

using Telerik.Windows.Controls;
using NLog;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;
using System.Security.Principal;
using Telrero.USBLib;
using MahApps.Metro.Controls;
using System.Windows.Forms;
using MahApps.Metro.Controls.Dialogs;
using System.Threading.Tasks;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
    {
        /// <summary>
        /// Sends the stylus and eraser enable flags and their minimum and maximum area limits.
        /// Returns the acknowledged state, Canceled if the token was already cancelled before
        /// sending, or Timeout.
        /// </summary>
        private async Task<AcknowledgeState> WriteTouchColorChangeSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            // The field gets a new source before the cancellation check and the send, so the task
            // awaited below is never one an earlier write has already completed.
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            // When cancelled, nothing is sent and the new source is left incomplete.
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // The buffer takes its length from the Stylus report's GetLength and must reach at
            // least index 11.
            byte[] data = new byte[OutFeatureReport.Stylus.GetLength()];
            // This report starts with a two-byte header, the Output id and then the Stylus sub-id.
            // TouchTransform, ScreenMask, CalibrationDataEx and CalibrationData put their own id
            // in byte 0 instead.
            data[0] = (byte)OutFeatureReport.Output;
            data[1] = (byte)OutFeatureReport.Stylus;
            // Convert.ToByte turns a bool into 1 for true and 0 for false.
            data[2] = Convert.ToByte(sm.StylusEnabled);
            data[3] = Convert.ToByte(sm.EraserEnabled);
            // Each area goes out as 16 bits, low byte first: an area of 300 (0x012C) becomes 0x2C
            // and then 0x01. The shift and cast keep only bits 8 to 15, so any higher bits are
            // dropped.
            data[4] = (byte)(sm.StylusMinArea & 0xff);
            data[5] = (byte)(sm.StylusMinArea >> 8);
            data[6] = (byte)(sm.StylusMaxArea & 0xff);
            data[7] = (byte)(sm.StylusMaxArea >> 8);
            data[8] = (byte)(sm.EraserMinArea & 0xff);
            data[9] = (byte)(sm.EraserMinArea >> 8);
            data[10] = (byte)(sm.EraserMaxArea & 0xff);
            data[11] = (byte)(sm.EraserMaxArea >> 8);
            TelreroUSB.Instance.SaveSettings(data);
            // The wait lasts up to TIMEOUT milliseconds.
            // Whether the acknowledgement arrived is decided by the task status afterwards.
            await Utility.TimeoutAfter(task, TIMEOUT);
            // If the wait returns with the task in any status other than RanToCompletion, such as
            // still pending, the result is Timeout.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                // This reads writeAckEvent, which still holds this write's source as long as no
                // other writer has run in the meantime.
                return writeAckEvent.Task.Result.State;
            }
            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends the touch transform. One mode sends a full 3x3 matrix; the other sends X and Y
        /// gain and offset placed in the same nine-slot matrix layout. Byte 3 carries
        /// ScreenRotation cast to byte.
        /// </summary>
        private async Task<AcknowledgeState> WriteTouchPositionSettings(SettingsModel sm)
        {
            int value = 0;
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }

            // tm chooses the layout below: false sends the matrix, true sends gain and offset.
            bool tm = sm.SelectedTouchTransformMode;
            bool en = sm.TouchMacTransformEnable;
            // The buffer must hold at least 40 bytes, because the highest index written in either
            // branch is 39.
            byte[] data = new byte[OutFeatureReport.TouchTransform.GetLength()];

            data[0] = (byte)OutFeatureReport.TouchTransform;
            data[1] = Convert.ToByte(tm);
            data[2] = Convert.ToByte(en);
            data[3] = (byte)sm.ScreenRotation;

            if (tm == false)
            {
                // Each coefficient is multiplied by TransformMatrixMultiplier, truncated toward
                // zero to an int, and written as four little-endian bytes. With a multiplier of
                // 1000, M11 = 1.5 gives 1500 (0x000005DC), sent as DC 05 00 00. Negative values go
                // out in two's complement, so -1 gives FF FF FF FF.
                value = (int)(sm.M11 * sm.TransformMatrixMultiplier);
                data[4] = (byte)(value & 0xFF);
                data[5] = (byte)((value >> 8) & 0xFF);
                data[6] = (byte)((value >> 16) & 0xFF);
                data[7] = (byte)((value >> 24) & 0xFF);
                // The slots follow row order M11 to M33, four bytes apart, starting at byte 4.
                value = (int)(sm.M12 * sm.TransformMatrixMultiplier);
                data[8] = (byte)(value & 0xFF);
                data[9] = (byte)((value >> 8) & 0xFF);
                data[10] = (byte)((value >> 16) & 0xFF);
                data[11] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M13 * sm.TransformMatrixMultiplier);
                data[12] = (byte)(value & 0xFF);
                data[13] = (byte)((value >> 8) & 0xFF);
                data[14] = (byte)((value >> 16) & 0xFF);
                data[15] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M21 * sm.TransformMatrixMultiplier);
                data[16] = (byte)(value & 0xFF);
                data[17] = (byte)((value >> 8) & 0xFF);
                data[18] = (byte)((value >> 16) & 0xFF);
                data[19] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M22 * sm.TransformMatrixMultiplier);
                data[20] = (byte)(value & 0xFF);
                data[21] = (byte)((value >> 8) & 0xFF);
                data[22] = (byte)((value >> 16) & 0xFF);
                data[23] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M23 * sm.TransformMatrixMultiplier);
                data[24] = (byte)(value & 0xFF);
                data[25] = (byte)((value >> 8) & 0xFF);
                data[26] = (byte)((value >> 16) & 0xFF);
                data[27] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M31 * sm.TransformMatrixMultiplier);
                data[28] = (byte)(value & 0xFF);
                data[29] = (byte)((value >> 8) & 0xFF);
                data[30] = (byte)((value >> 16) & 0xFF);
                data[31] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M32 * sm.TransformMatrixMultiplier);
                data[32] = (byte)(value & 0xFF);
                data[33] = (byte)((value >> 8) & 0xFF);
                data[34] = (byte)((value >> 16) & 0xFF);
                data[35] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.M33 * sm.TransformMatrixMultiplier);
                data[36] = (byte)(value & 0xFF);
                data[37] = (byte)((value >> 8) & 0xFF);
                data[38] = (byte)((value >> 16) & 0xFF);
                data[39] = (byte)((value >> 24) & 0xFF);
            }
            else
            {
                // Gain and offset fill the matrix slots: gain X in M11, offset X in M13, gain Y in
                // M22, offset Y in M23, zero in M12, M21, M31 and M32, and 1 in M33. Gains are
                // scaled by GainMultiplier and offsets by OffsetMultiplier.
                value = (int)(sm.TouchPositionGainX * sm.GainMultiplier);
                data[4] = (byte)(value & 0xFF);
                data[5] = (byte)((value >> 8) & 0xFF);
                data[6] = (byte)((value >> 16) & 0xFF);
                data[7] = (byte)((value >> 24) & 0xFF);
                value = (0);
                data[8] = (byte)(value & 0xFF);
                data[9] = (byte)((value >> 8) & 0xFF);
                data[10] = (byte)((value >> 16) & 0xFF);
                data[11] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.TouchPositionOffsetX * sm.OffsetMultiplier);
                data[12] = (byte)(value & 0xFF);
                data[13] = (byte)((value >> 8) & 0xFF);
                data[14] = (byte)((value >> 16) & 0xFF);
                data[15] = (byte)((value >> 24) & 0xFF);
                value = (0);
                data[16] = (byte)(value & 0xFF);
                data[17] = (byte)((value >> 8) & 0xFF);
                data[18] = (byte)((value >> 16) & 0xFF);
                data[19] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.TouchPositionGainY * sm.GainMultiplier);
                data[20] = (byte)(value & 0xFF);
                data[21] = (byte)((value >> 8) & 0xFF);
                data[22] = (byte)((value >> 16) & 0xFF);
                data[23] = (byte)((value >> 24) & 0xFF);
                value = (int)(sm.TouchPositionOffsetY * sm.OffsetMultiplier);
                data[24] = (byte)(value & 0xFF);
                data[25] = (byte)((value >> 8) & 0xFF);
                data[26] = (byte)((value >> 16) & 0xFF);
                // Without the mask, the cast still keeps only the low eight bits, so this byte
                // equals the masked form used for the other top bytes.
                data[27] = (byte)((value >> 24));
                value = (0);
                data[28] = (byte)(value & 0xFF);
                data[29] = (byte)((value >> 8) & 0xFF);
                data[30] = (byte)((value >> 16) & 0xFF);
                data[31] = (byte)((value >> 24) & 0xFF);
                value = (0);
                data[32] = (byte)(value & 0xFF);
                data[33] = (byte)((value >> 8) & 0xFF);
                data[34] = (byte)((value >> 16) & 0xFF);
                data[35] = (byte)((value >> 24) & 0xFF);
                // M33 is written as the plain integer 1 and is not scaled by any multiplier.
                value = (1);
                data[36] = (byte)(value & 0xFF);
                data[37] = (byte)((value >> 8) & 0xFF);
                data[38] = (byte)((value >> 16) & 0xFF);
                data[39] = (byte)((value >> 24) & 0xFF);
            }

            TelreroUSB.Instance.SaveSettings(data);
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends the touch confidence byte, followed by four edge masks given as percentages.
        /// </summary>
        private async Task<AcknowledgeState> WriteTouchConfidenceSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // The ScreenMask length must reach at least index 9.
            byte[] data = new byte[OutFeatureReport.ScreenMask.GetLength()];
            data[0] = (byte)OutFeatureReport.ScreenMask;
            data[1] = (byte)sm.TouchConfidence;
            // Each mask percentage is mapped onto the 16-bit range. A TopMask of 50 becomes half
            // of Utility.MAX_UINT16, truncated toward zero, then sent low byte first. The value is
            // computed once for each of its two bytes, with the same result both times.
            data[2] = (byte)((int)((sm.TopMask / 100.0) * Utility.MAX_UINT16) & 0xff);
            data[3] = (byte)((int)((sm.TopMask / 100.0) * Utility.MAX_UINT16) >> 8);
            data[4] = (byte)((int)((sm.BottomMask / 100.0) * Utility.MAX_UINT16) & 0xff);
            data[5] = (byte)((int)((sm.BottomMask / 100.0) * Utility.MAX_UINT16) >> 8);
            data[6] = (byte)((int)((sm.LeftMask / 100.0) * Utility.MAX_UINT16) & 0xff);
            data[7] = (byte)((int)((sm.LeftMask / 100.0) * Utility.MAX_UINT16) >> 8);
            data[8] = (byte)((int)((sm.RightMask / 100.0) * Utility.MAX_UINT16) & 0xff);
            data[9] = (byte)((int)((sm.RightMask / 100.0) * Utility.MAX_UINT16) >> 8);
            TelreroUSB.Instance.SaveSettings(data);
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends the water rejection mode and amount as single bytes, and the shadow minimum and
        /// maximum areas as 16-bit little-endian values.
        /// </summary>
        private async Task<AcknowledgeState> WriteWatershedShadowSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // The Water report length must reach at least index 7.
            byte[] data = new byte[OutFeatureReport.Water.GetLength()];
            data[0] = (byte)OutFeatureReport.Output;
            data[1] = (byte)OutFeatureReport.Water;
            data[2] = (byte)sm.WaterRejectMode;
            data[3] = (byte)sm.WaterRejectAmount;
            data[4] = (byte)(sm.WaterShadowMinArea & 0xff);
            data[5] = (byte)(sm.WaterShadowMinArea >> 8);
            data[6] = (byte)(sm.WaterShadowMaxArea & 0xff);
            data[7] = (byte)(sm.WaterShadowMaxArea >> 8);
            TelreroUSB.Instance.SaveSettings(data);
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends four region masks of four values each. Utility.ScreenMaskToDataLo and
        /// ScreenMaskToDataHi split every value into two bytes, filling bytes 3 to 34.
        /// </summary>
        private async Task<AcknowledgeState> WriteScreenMaskSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // The RegionsMask length must cover at least 35 bytes.
            byte[] data = new byte[OutFeatureReport.RegionsMask.GetLength()];
            data[0] = (byte)OutFeatureReport.Output;
            data[1] = (byte)OutFeatureReport.RegionsMask;
            // The enabled flags come from Settings rather than from the sm argument, so they
            // reflect that object's current state.
            data[2] = Settings.RegionMaskEnabledToData();
            // Regions go in order 1 to 4, and within each region indexes 0 to 3, with the Lo byte
            // before the Hi byte.
            data[3] = Utility.ScreenMaskToDataLo(sm.RegionMask1[0]);
            data[4] = Utility.ScreenMaskToDataHi(sm.RegionMask1[0]);
            data[5] = Utility.ScreenMaskToDataLo(sm.RegionMask1[1]);
            data[6] = Utility.ScreenMaskToDataHi(sm.RegionMask1[1]);
            data[7] = Utility.ScreenMaskToDataLo(sm.RegionMask1[2]);
            data[8] = Utility.ScreenMaskToDataHi(sm.RegionMask1[2]);
            data[9] = Utility.ScreenMaskToDataLo(sm.RegionMask1[3]);
            data[10] = Utility.ScreenMaskToDataHi(sm.RegionMask1[3]);
            data[11] = Utility.ScreenMaskToDataLo(sm.RegionMask2[0]);
            data[12] = Utility.ScreenMaskToDataHi(sm.RegionMask2[0]);
            data[13] = Utility.ScreenMaskToDataLo(sm.RegionMask2[1]);
            data[14] = Utility.ScreenMaskToDataHi(sm.RegionMask2[1]);
            data[15] = Utility.ScreenMaskToDataLo(sm.RegionMask2[2]);
            data[16] = Utility.ScreenMaskToDataHi(sm.RegionMask2[2]);
            data[17] = Utility.ScreenMaskToDataLo(sm.RegionMask2[3]);
            data[18] = Utility.ScreenMaskToDataHi(sm.RegionMask2[3]);
            data[19] = Utility.ScreenMaskToDataLo(sm.RegionMask3[0]);
            data[20] = Utility.ScreenMaskToDataHi(sm.RegionMask3[0]);
            data[21] = Utility.ScreenMaskToDataLo(sm.RegionMask3[1]);
            data[22] = Utility.ScreenMaskToDataHi(sm.RegionMask3[1]);
            data[23] = Utility.ScreenMaskToDataLo(sm.RegionMask3[2]);
            data[24] = Utility.ScreenMaskToDataHi(sm.RegionMask3[2]);
            data[25] = Utility.ScreenMaskToDataLo(sm.RegionMask3[3]);
            data[26] = Utility.ScreenMaskToDataHi(sm.RegionMask3[3]);
            data[27] = Utility.ScreenMaskToDataLo(sm.RegionMask4[0]);
            data[28] = Utility.ScreenMaskToDataHi(sm.RegionMask4[0]);
            data[29] = Utility.ScreenMaskToDataLo(sm.RegionMask4[1]);
            data[30] = Utility.ScreenMaskToDataHi(sm.RegionMask4[1]);
            data[31] = Utility.ScreenMaskToDataLo(sm.RegionMask4[2]);
            data[32] = Utility.ScreenMaskToDataHi(sm.RegionMask4[2]);
            data[33] = Utility.ScreenMaskToDataLo(sm.RegionMask4[3]);
            data[34] = Utility.ScreenMaskToDataHi(sm.RegionMask4[3]);
            TelreroUSB.Instance.SaveSettings(data);
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends the touch reject limits, followed by brightness and timing values for the AM and
        /// IM groups.
        /// </summary>
        private async Task<AcknowledgeState> WriteOperationTimesSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            // The CalibrationDataEx length must reach at least index 12.
            byte[] data = new byte[OutFeatureReport.CalibrationDataEx.GetLength()];
            data[0] = (byte)OutFeatureReport.CalibrationDataEx;
            data[1] = Convert.ToByte(sm.TouchRejectEnable);
            // Byte 1 is a bit field: bit 0 comes from TouchRejectEnable and bit 1 is set when
            // TouchRejectMaxAreaFullScreen is true, so both true gives 0x03.
            if (sm.TouchRejectMaxAreaFullScreen) data[1] |= 0x02;
            data[2] = (byte)(sm.TouchRejectMinArea & 0xff);
            data[3] = (byte)(sm.TouchRejectMinArea >> 8);
            data[4] = (byte)(sm.TouchRejectMaxArea & 0xff);
            data[5] = (byte)(sm.TouchRejectMaxArea >> 8);
            // AMBrightness, AMFrameTime and IMBrightness take one byte each. IMIdleTime and
            // IMFrameTime take two bytes each, low byte first.
            data[6] = (byte)(sm.AMBrightness);
            data[7] = (byte)(sm.AMFrameTime);
            data[8] = (byte)(sm.IMIdleTime & 0xff);
            data[9] = (byte)(sm.IMIdleTime >> 8);
            data[10] = (byte)(sm.IMBrightness);
            data[11] = (byte)(sm.IMFrameTime & 0xff);
            data[12] = (byte)(sm.IMFrameTime >> 8);
            TelreroUSB.Instance.SaveSettings(data);
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        /// Sends the algorithm tuning values, one byte each, in bytes 1 to 9 after the report id.
        /// </summary>
        private async Task<AcknowledgeState> WriteAlgorithmSettings(SettingsModel sm)
        {
            Task<AcknowledgeEventArgs> task = null;
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            task = writeAckEvent.Task;
            if (token.IsCancellationRequested)
            {
                return AcknowledgeState.Canceled;
            }
            byte[] data = new byte[OutFeatureReport.CalibrationData.GetLength()];
            data[0] = (byte)OutFeatureReport.CalibrationData;
            data[1] = (byte)sm.UsbBootDelay;
            data[2] = (byte)sm.NewTouchDelay;
            // SeparationThreshold is cast to byte before the multiplication by ten, so any
            // fraction is dropped first; the int product is then cast to byte again. An input of 5
            // gives 50, and only inputs up to 25 keep their full product: 30 gives 300, which is
            // stored as 44.
            data[3] = (byte)((byte)sm.SeparationThreshold * 10);
            data[4] = (byte)sm.MaximumShadow;
            data[5] = (byte)sm.MinimumShadow;
            data[6] = (byte)sm.FilterSize;
            data[7] = (byte)sm.CalibrationPeriod;
            data[8] = (byte)sm.RecoverySpeed;
            data[9] = (byte)sm.FilterDepth;
            TelreroUSB.Instance.SaveSettings(data);
            // As in the other writers, a completed acknowledgement returns its State, and any
            // other outcome of the wait returns Timeout.
            await Utility.TimeoutAfter(task, TIMEOUT);
            if (task.Status == TaskStatus.RanToCompletion)
            {
                return writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }
    }
}
