/*
 * Builds and sends the device's virtual button, USB mirror mask and COM/aux port settings as
 * output feature reports, and reads virtual buttons and the mirror mask back. Each Save method
 * replaces the shared writeAckEvent with a fresh TaskCompletionSource, writes one report through
 * TelreroUSB.Instance.SaveSettings, then waits up to TIMEOUT for that source to complete. The Send
 * and Load wrappers set currentWriteAcknowledgeId or currentReadAcknowledgeId before retrying up
 * to RETRYCOUNT times. They stop early on Ok or when the cancellation token fires.
 */
using System.IO.Ports;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Security.Principal;

using Cinch;
using MEFedMVVM.ViewModelLocator;
using Telrero.USBLib;
using MTDiagnosticTool.Helpers;
using NLog;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
    {
        #region protected methods
        /// <summary>
        /// Sends every button in vbs and stops at the first failure. If fewer than four were given,
        /// each id from 0 to 3 that is missing is sent as new VirtualButtonViewModel(i, 0, 0). For
        /// example, vbs with ids 0 and 2 causes ids 1 and 3 to be sent that way. Returns false
        /// without sending anything when Is1040Ready is false.
        /// </summary>
        async Task<bool> SendVirtualButtons(ObservableCollection<VirtualButtonViewModel> vbs)
        {
            if (Is1040Ready)
            {
                foreach (var vb in vbs)
                    if (!await SendVirtualButton(vb))
                        return false;

                if (vbs.Count < 4)
                {
                    for (int i = 0; i < 4; i++)
                        if (vbs.Where(x => x.Id == i).FirstOrDefault() == null)
                            if (!await SendVirtualButton(new VirtualButtonViewModel(i, 0, 0)))
                                return false;
                }
                        
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Makes a single attempt and returns the acknowledged state, Canceled, or Timeout. The
        /// acknowledgement source is replaced before the cancellation check, so a stale
        /// acknowledgement from an earlier report cannot complete this wait.
        /// </summary>
        async Task<AcknowledgeState> SaveVirtualButton(VirtualButtonViewModel vb)
        {
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            var ackTask = writeAckEvent.Task;

            if (token.IsCancellationRequested)
                return AcknowledgeState.Canceled;

            var vbdata = new byte[OutFeatureReport.VirtualButtons.GetLength()];            
            vbdata[0] = (byte)OutFeatureReport.Output;
            vbdata[1] = (byte)OutFeatureReport.VirtualButtons;
            vbdata[2] = (byte)vb.Id;
            // X, Y, Width and Height each take two bytes with the low byte first. For example, X =
            // 300 (0x012C) puts 0x2C in byte 3 and 0x01 in byte 4.
            vbdata[3] = (byte)(vb.X & 0x00ff);
            vbdata[4] = (byte)((vb.X & 0xff00) >> 8);
            vbdata[5] = (byte)(vb.Y & 0x00ff);
            vbdata[6] = (byte)((vb.Y & 0xff00) >> 8);
            vbdata[7] = (byte)(vb.Width & 0x00ff);
            vbdata[8] = (byte)((vb.Width & 0xff00) >> 8);
            vbdata[9] = (byte)(vb.Height & 0x00ff);
            vbdata[10] = (byte)((vb.Height & 0xff00) >> 8);

            // Control0 is written as a length byte at index 11 followed by its bytes from index
            // 12. Control1 uses a length byte at index 37 and its bytes from index 38.
            if (!String.IsNullOrWhiteSpace(vb.Control0))
            {
                byte[] ctl = ControlFromHex(vb.Control0);
                vbdata[11] = (byte)ctl.Length;
                for (int ctlIdx = 0; ctlIdx < ctl.Length; ctlIdx++)
                    vbdata[12 + ctlIdx] = ctl[ctlIdx];
            }

            if (!String.IsNullOrWhiteSpace(vb.Control1))
            {
                byte[] ctl = ControlFromHex(vb.Control1);
                vbdata[37] = (byte)ctl.Length;
                for (int ctlIdx = 0; ctlIdx < ctl.Length; ctlIdx++)
                    vbdata[38 + ctlIdx] = ctl[ctlIdx];
            }

            TelreroUSB.Instance.SaveSettings(vbdata);

            // Waits at most TIMEOUT milliseconds; when the acknowledgement
            // task has not completed by then, the attempt counts as a timeout and the caller may
            // send again.
            await Utility.TimeoutAfter(ackTask, TIMEOUT);

            // A faulted or canceled acknowledgement task is also reported as Timeout, because only
            // RanToCompletion reads the result.
            if (ackTask.Status == TaskStatus.RanToCompletion)
                return writeAckEvent.Task.Result.State;
            else
                return AcknowledgeState.Timeout;
        }
        /// <summary>
        /// currentWriteAcknowledgeId is set once, before the loop, so every retry waits for the
        /// VirtualButtons acknowledgement. If the token is already canceled, or RETRYCOUNT is 0,
        /// ret stays Idle and the method returns false.
        /// </summary>
        async Task<bool> SendVirtualButton(VirtualButtonViewModel vb)
        {
            var ret = AcknowledgeState.Idle;
            currentWriteAcknowledgeId = (int)OutFeatureReport.VirtualButtons;
            for (int i = 0; i < RETRYCOUNT && ret != AcknowledgeState.Ok  && !token.IsCancellationRequested; i++)
                ret = await SaveVirtualButton(vb);

            return ret == AcknowledgeState.Ok;
        }
        /// <summary>
        /// Reads the virtual button with the given id, retrying up to RETRYCOUNT times. Any non-Ok
        /// final state collapses to Fail with null data, so callers lose the difference between
        /// Timeout and Canceled. When the read succeeds, the returned args carry the report data.
        /// </summary>
        async Task<AcknowledgeEventArgs> LoadVirtualButton(byte id)
        {
            AcknowledgeState state = AcknowledgeState.Idle;
            AcknowledgeEventArgs args = new AcknowledgeEventArgs();

            if (Is1040Ready)
            {
                currentReadAcknowledgeId = (int)InFeatureReport.VirtualButtons;
                state = AcknowledgeState.Idle;
                for (int i = 0; i < RETRYCOUNT && state != AcknowledgeState.Ok  && !token.IsCancellationRequested; i++)
                {
                    args = await LoadCOMReportAsync(InFeatureReport.VirtualButtons, id);
                    state = args.State;
                }
                if (state != AcknowledgeState.Ok)
                    return new AcknowledgeEventArgs(0, AcknowledgeState.Fail, null);
                else
                    return new AcknowledgeEventArgs(0, AcknowledgeState.Ok, args.Data);
            }
            else
                return new AcknowledgeEventArgs(0, AcknowledgeState.Fail, null);
        }
        /// <summary>
        /// Same single-attempt pattern as SaveVirtualButton, with a three-byte payload.
        /// </summary>
        async Task<AcknowledgeState> SaveMirrorMask()
        {
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            var ackTask = writeAckEvent.Task;

            if (token.IsCancellationRequested)
                return AcknowledgeState.Canceled;

            var mmData = new byte[OutFeatureReport.USBMirror.GetLength()];            
            mmData[0] = (byte)OutFeatureReport.Output;
            mmData[1] = (byte)OutFeatureReport.USBMirror;
            // The (byte) cast keeps only the low 8 bits of the value from GetMirrorMask.
            mmData[2] = (byte)GetMirrorMask();

            TelreroUSB.Instance.SaveSettings(mmData);

            await Utility.TimeoutAfter(ackTask, TIMEOUT);

            if (ackTask.Status == TaskStatus.RanToCompletion)
                return writeAckEvent.Task.Result.State;
            else
                return AcknowledgeState.Timeout;
        }
        /// <summary>
        /// Returns false straight away if Is1040Ready is false. Otherwise it retries the
        /// single-attempt overload up to RETRYCOUNT times and reports whether the final state was
        /// Ok.
        /// </summary>
        async Task<bool> SaveMirrorMask(int retryCount)
        {
            var ret = AcknowledgeState.Idle;
            if (Is1040Ready)
            {
                currentWriteAcknowledgeId = (int)OutFeatureReport.USBMirror;
                ret = AcknowledgeState.Idle;
                for (int i = 0; i < RETRYCOUNT && ret != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                    ret = await SaveMirrorMask();

                return ret == AcknowledgeState.Ok;
            }
            else
                return false;
        }
        /// <summary>
        /// Reads the USB mirror report, passing 255 as the id argument of LoadCOMReportAsync. On
        /// success it returns Ok with the report data.
        /// </summary>
        async Task<AcknowledgeEventArgs> LoadMirrorMask()
        {
            AcknowledgeState state = AcknowledgeState.Idle;
            AcknowledgeEventArgs args = new AcknowledgeEventArgs();

            if (Is1040Ready)
            {
                currentReadAcknowledgeId = (int)InFeatureReport.USBMirror;
                state = AcknowledgeState.Idle;
                for (int i = 0; i < RETRYCOUNT && state != AcknowledgeState.Ok && !token.IsCancellationRequested; i++)
                {
                    args = await LoadCOMReportAsync(InFeatureReport.USBMirror, 255);
                    state = args.State;
                }
                // On failure the saving state is cleared and the user is told the last state seen,
                // such as Timeout or Canceled, before Fail is returned.
                if (state != AcknowledgeState.Ok)
                {
                    SavingSettings = false;
                    InfoPopupMessage = String.Format("Load USB Mirror Mask Failed. \n{0}", state.ToString());

                    ShowInfoDialogFromAsync(null);
                        
                    return new AcknowledgeEventArgs(0, AcknowledgeState.Fail, null);
                }
                else
                    return new AcknowledgeEventArgs(0, AcknowledgeState.Ok, args.Data);
            }
            else
                return new AcknowledgeEventArgs(0, AcknowledgeState.Fail, null);
        }
        /// <summary>
        /// Packs the COM port function and parameters and the aux port function and parameters into
        /// one report. Then it makes a single acknowledged attempt, with the same Canceled and
        /// Timeout outcomes as the other Save methods.
        /// </summary>
        async Task<AcknowledgeState> SaveAuxPort(SettingsModel sm)
        {
            writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();
            var ackTask = writeAckEvent.Task;

            if (token.IsCancellationRequested)
                return AcknowledgeState.Canceled;
                
            var comParity = GetParityFromParams(sm.ComPortParameters);
            byte comStop = GetStopFromParams(sm.ComPortParameters);
            byte comData = GetDataFromParams(sm.ComPortParameters);
            uint comBaud = GetBaudFromParams(sm.ComPortParameters);

            var cpData = new byte[OutFeatureReport.ComPort.GetLength()];
            cpData[0] = (byte)OutFeatureReport.Output;
            cpData[1] = (byte)OutFeatureReport.ComPort;
            cpData[2] = (byte)sm.ComPortFunction;
            cpData[3] = 0;
            cpData[4] = 0;
            cpData[5] = 0;
            // BitConverter.GetBytes uses the machine's byte order, so on little-endian hosts bytes
            // 6 to 9 hold ComPortParameters low byte first. Bytes 14 to 17 are filled the same way
            // from AuxPortParameters.
            var tmpData = BitConverter.GetBytes(sm.ComPortParameters);
            cpData[6] = tmpData[0];
            cpData[7] = tmpData[1];
            cpData[8] = tmpData[2];
            cpData[9] = tmpData[3];

            // This changes the caller's SettingsModel itself, not just the report. After the call,
            // sm.AuxPortFunction reads RS485 where it was RS485Wiegand, and the report carries
            // RS485.
            if (sm.AuxPortFunction == AuxPortFunction.RS485Wiegand)
                sm.AuxPortFunction = AuxPortFunction.RS485;

            cpData[10] = (byte)sm.AuxPortFunction;
            cpData[11] = 0;
            cpData[12] = 0;
            cpData[13] = 0;
            tmpData = BitConverter.GetBytes(sm.AuxPortParameters);
            cpData[14] = tmpData[0];
            cpData[15] = tmpData[1];
            cpData[16] = tmpData[2];
            cpData[17] = tmpData[3];

            TelreroUSB.Instance.SaveSettings(cpData);

            await Utility.TimeoutAfter(ackTask, TIMEOUT);

            if (ackTask.Status == TaskStatus.RanToCompletion)
                return writeAckEvent.Task.Result.State;
            else
                return AcknowledgeState.Timeout;            
        }
        #endregion
    }
}
