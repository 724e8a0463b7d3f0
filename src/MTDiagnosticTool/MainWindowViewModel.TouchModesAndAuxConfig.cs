/*
 * Builds the touch-mode feature report and loads and saves the two auxiliary ports, with port 1
 * driven by Settings.ComPortFunction and port 2 by Settings.AuxPortFunction.
 * WriteTouchSettingsAsync packs the settings into a byte array, sends it, and awaits the
 * writeAckEvent task with a timeout. The load and save handlers always finish on the dispatcher
 * thread. They encode the serial parameters, then load or save virtual buttons or a USB mirror
 * mask depending on each port's function, and report progress through InfoPopupMessage and the
 * info dialog. LoadVirtualButtons reads buttons one index at a time and stops at the first failed
 * read.
 */
namespace MTDiagnosticTool
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Telrero.DFULib;
    using Telrero.USBLib;
    using Cinch;
    using MEFedMVVM.ViewModelLocator;
    using Microsoft.Win32;
    using NLog;
    using Telerik.Windows.Controls.Charting;

    /// <summary>
    ///     Main ViewModel for MainWindow.
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        ///     Writes the touch settings asynchronous.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <returns>AcknowledgeState.</returns>
        public async Task<AcknowledgeState> WriteTouchSettingsAsync(SettingsModel settings)
        {
            // The task source is created before the report is sent, so a fast acknowledgement
            // already has this task to complete. Each call replaces the previous one.
            this.writeAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();

            var ackTask = this.writeAckEvent.Task;
            // The buffer length comes from the report id's GetLength. Any byte not assigned below
            // keeps the array default of 0.
            var data = new byte[OutFeatureReport.TouchModes.GetLength()];

            // Byte 0 carries the report id, and the fields follow at fixed positions that the
            // device reads by index.
            data[0] = (byte)OutFeatureReport.TouchModes;
            data[1] = (byte)settings.MouseMode;

            // Bytes 2 to 5 hold the data and pipe enables, first for Windows touch and then for
            // Telrero touch.
            data[2] = Convert.ToByte(settings.TouchWindowsEnableData);
            data[3] = Convert.ToByte(settings.TouchWindowsEnablePipe);
            data[4] = Convert.ToByte(settings.TouchTelreroEnableData);
            data[5] = Convert.ToByte(settings.TouchTelreroEnablePipe);

            // Bytes 6 to 9 hold the mouse data and pipe enables, the right-click enable and the
            // right-click sensitivity.
            data[6] = Convert.ToByte(settings.MouseEnableData);
            data[7] = Convert.ToByte(settings.MouseEnablePipe);
            data[8] = Convert.ToByte(settings.MouseRightClickEnable);
            data[9] = (byte)settings.MouseRightClickSensitivityEx;

            // The dead band is scaled by DeadbandMultiplier before the cast. The product must fit
            // in one byte, because the cast does not clamp it.
            data[10] = (byte)(settings.MouseDeadBand * settings.DeadbandMultiplier);
            data[11] = Convert.ToByte(settings.MouseMoveTrackMode);

            // No longer used.
            data[12] = 0;

            // For 1033 firmware, write the hover state here.
            if (this.is1033Ready)
            {
                // When is1033Ready is false, byte 13 stays 0 from the array default.
                data[13] = Convert.ToByte(settings.HoverThreshold);
            }

            TelreroUSB.Instance.SaveSettings(data);

            // Wait for a response.
            // The response can come back at any time, and may be mixed in among other responses.
            // Wait up to TIMEOUT milliseconds to time out.
            await Utility.TimeoutAfter(ackTask, TIMEOUT);

            // Any status other than RanToCompletion is reported as Timeout, including a faulted or
            // cancelled acknowledgement task.
            if (ackTask.Status == TaskStatus.RanToCompletion)
            {
                // Returns the State carried by the acknowledgement, so a device rejection comes
                // back as that state rather than as Timeout.
                return this.writeAckEvent.Task.Result.State;
            }

            return AcknowledgeState.Timeout;
        }

        /// <summary>
        ///     Loads the auxiliary configuration.
        /// </summary>
        private async void ExecuteLoadAuxConfig(object args)
        {
            // Off the UI thread, the call is queued on the dispatcher and this invocation returns
            // at once, so the rest of the method always runs on the UI thread. The queued call
            // receives true as args, and the body never reads args.
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(new Action<object>(this.ExecuteLoadAuxConfig), true);
                return;
            }

            // The com1 serial settings are encoded into one parameter value, which the four
            // helpers below split back into its parts.
            var parameters = this.GetAuxParameters(
                this.com1StopBits,
                this.com1DataBits,
                (byte)this.com1Parity,
                this.com1BaudRate);

            var parity = this.GetParityFromParams(parameters);
            var stop = this.GetStopFromParams(parameters);
            var data = this.GetDataFromParams(parameters);
            var baud = this.GetBaudFromParams(parameters);
            
            this.InfoPopupMessage = string.Format("Load Settings \nAuxiliary Port Data  ");

            // The dialog is shown from a background task, so the handler goes on to the device
            // reads without waiting on it.
            TaskEx.Run(() =>
            {
                this.ShowInfoDialogFromAsync(this);
            });

            // If the port settings fail to load, neither port's buttons nor mirror mask are read,
            // and no message is set here.
            if (await this.LoadAuxPortSettingsAsync())
            {
                // Port 1 has no GPIOButtons case, so a port 1 in GPIOButtons mode loads nothing extra.
                switch (this.Settings.ComPortFunction)
                {
                    case AuxPortFunction.VirtualButtons:
                        // Port 1 in VirtualButtons mode reads button indexes 0 to 3. The "Loaded"
                        // popup appears only when at least one button survives the keycode filter.
                        this.Com1VirtualButtons = await this.LoadVirtualButtons(4);

                        if (this.Com1VirtualButtons.Count > 0)
                        {
                            this.InfoPopupMessage = "Virtual Buttons Loaded";
                            TaskEx.Run(() =>
                            {
                                this.CloseActivePopUpCommand.Execute(true);
                                this.ShowInfoDialogFromAsync(this);
                            });
                        }

                        break;
                    case AuxPortFunction.USBMirror:
                        
                        // usb mirror segment
                        this.InfoPopupMessage = string.Format("Load Settings \nUSB Mirror Mask  ");
                        var readMaskResult = await this.LoadMirrorMask();

                        if (readMaskResult.State == AcknowledgeState.Ok)
                        {
                            // Byte 1 of the mirror-mask reply is stored for port 1 and also
                            // applied through SetMirrorMask.
                            this.Com1UsbMirrorMask = readMaskResult.Data[1];
                            this.SetMirrorMask(this.Com1UsbMirrorMask);
                        }
                        else
                        {
                            this.InfoPopupMessage = string.Format("Load Settings \nUSB Mirror Mask  Failed");
                            this.ShowInfoDialogFromAsync();
                        }

                        break;
                }

                // Port 2 is handled after port 1 whatever port 1's outcome was. For example, a
                // failed port 1 mask read still continues here.
                switch (this.Settings.AuxPortFunction)
                {
                    case AuxPortFunction.GPIOButtons:
                        // GPIOButtons mode reads only button indexes 0 and 1.
                        this.Com2VirtualButtons = await this.LoadVirtualButtons(2);

                        if (this.Com2VirtualButtons.Count > 0)
                        {
                            this.InfoPopupMessage = "Virtual Buttons Loaded";
                            TaskEx.Run(() =>
                            {
                                this.CloseActivePopUpCommand.Execute(true);
                                this.ShowInfoDialogFromAsync(this);
                            });
                        }

                        break;
                    case AuxPortFunction.VirtualButtons:
                        // Unlike port 1, port 2 in VirtualButtons mode loads four buttons without
                        // showing a "Loaded" popup.
                        this.Com2VirtualButtons = await this.LoadVirtualButtons(4);

                        break;
                    case AuxPortFunction.USBMirror:

                        // usb mirror segment
                        this.InfoPopupMessage = string.Format("Load Settings \nUSB Mirror Mask  ");
                        var readMaskResult = await this.LoadMirrorMask();

                        if (readMaskResult.State == AcknowledgeState.Ok)
                        {
                            this.Com2UsbMirrorMask = readMaskResult.Data[1];
                            this.SetMirrorMask(this.Com2UsbMirrorMask);
                        }
                        else
                        {
                            this.InfoPopupMessage = string.Format("Load Settings \nUSB Mirror Mask  Failed");
                            this.ShowInfoDialogFromAsync();
                        }

                        break;
                }
            }
        }

        /// <summary>
        ///     Saves the auxiliary configuration.
        /// </summary>
        private async void ExecuteSaveAuxConfig(object args)
        {
            if (this.Dispatcher.Thread != Thread.CurrentThread)
            {
                this.Dispatcher.BeginInvoke(new Action<object>(this.ExecuteSaveAuxConfig), true);
                return;
            }

            // writeAct starts as Fail so the retry loop runs at least once. counter counts the
            // attempts made.
            var writeAct = AcknowledgeState.Fail;
            var counter = 0;
            // The clone takes the encoded port parameters, leaving this.Settings unchanged until
            // the device accepts them; then this.Settings takes them, so later saves keep them.
            var cloneSettings = this.Settings.Clone();

            cloneSettings.ComPortParameters = this.GetAuxParameters(
                this.com1StopBits,
                this.com1DataBits,
                (byte)this.com1Parity,
                this.com1BaudRate);

            // In GPIOButtons mode the second port parameters are always sent as 0, and the com2 fields
            // are ignored.
            cloneSettings.AuxPortParameters = (cloneSettings.AuxPortFunction == AuxPortFunction.GPIOButtons) ? 0
                : this.GetAuxParameters(
                    this.com2StopBits,
                    this.com2DataBits,
                    (byte)this.com2Parity,
                    this.com2BaudRate);

            if (this.Is1040Ready)
            {
                this.InfoPopupMessage = string.Format("Save Settings \nAuxiliary Port Data  ");

                TaskEx.Run(() =>
                {
                    this.CloseActivePopUpCommand.Execute(true);
                    this.ShowInfoDialogFromAsync(this);
                });

                // This is set before the loop, so every SaveAuxPort attempt runs with the ComPort
                // report id in currentWriteAcknowledgeId.
                this.currentWriteAcknowledgeId = (byte)OutFeatureReport.ComPort;
                
                // Retry until the save is acknowledged.
                while (counter++ < RETRYCOUNT && writeAct != AcknowledgeState.Ok && !this.token.IsCancellationRequested)
                {
                    // The loop tries at most RETRYCOUNT times. With RETRYCOUNT 3, counter passes
                    // 0, 1 and 2, then stops at 3 < 3. It ends early on Ok or on cancellation. If
                    // cancellation comes before the first try, writeAct stays Fail.
                    writeAct = await this.SaveAuxPort(cloneSettings);
                }

                // On failure, the message shows the last state and the method returns.
                // this.Settings keeps its old parameters, and no buttons or mask are sent.
                if (writeAct != AcknowledgeState.Ok)
                {
                    this.InfoPopupMessage = string.Format("Save Settings \nAuxiliary Port Data Failed. \n{0}", writeAct.ToString());
                    this.ShowInfoDialogFromAsync();
                    return;
                }
                // Only the two encoded parameter values are copied back, and the rest of the clone
                // is discarded.
                this.Settings.ComPortParameters = cloneSettings.ComPortParameters;
                this.Settings.AuxPortParameters = cloneSettings.AuxPortParameters;

                switch (this.Settings.ComPortFunction)
                {
                    case AuxPortFunction.VirtualButtons:
                        this.InfoPopupMessage = string.Format("Save Settings \nVirtual Buttons");

                        // If this send fails, the method returns before anything for port 2 is
                        // sent.
                        var result = await this.SendVirtualButtons(this.com1VirtualButtons);

                        if (!result)
                        {
                            
                            this.InfoPopupMessage = string.Format("Save Settings \nVirtual Buttons Failed");
                            this.ShowInfoDialogFromAsync();
                            return;
                        }

                        break;
                    case AuxPortFunction.USBMirror:
                        this.InfoPopupMessage = string.Format("Save Settings \nUSB Mirror Mask");

                        // RETRYCOUNT is passed to SaveMirrorMask, and a false result ends the save
                        // with a failure message.
                        result = await this.SaveMirrorMask(RETRYCOUNT);

                        if (!result)
                        {
                            this.InfoPopupMessage = string.Format("Save Settings \nUSB Mirror Mask Failed");
                            this.ShowInfoDialogFromAsync();
                            return;
                        }

                        break;
                }

                switch (this.Settings.AuxPortFunction)
                {
                    // GPIOButtons and VirtualButtons both send com2VirtualButtons. Loading reads 2
                    // buttons for GPIOButtons and 4 for VirtualButtons.
                    case AuxPortFunction.GPIOButtons:
                    case AuxPortFunction.VirtualButtons:
                        this.InfoPopupMessage = string.Format("Save Settings \nVirtual Buttons");

                        // Both modes send the full com2VirtualButtons collection, whatever its
                        // count.
                        var result = await this.SendVirtualButtons(this.com2VirtualButtons);

                        if (!result)
                        {
                            this.InfoPopupMessage = string.Format("Save Settings \nVirtual Buttons Failed");
                            this.ShowInfoDialogFromAsync();
                            return;
                        }

                        break;
                    case AuxPortFunction.USBMirror:
                        this.InfoPopupMessage = string.Format("Save Settings \nUSB Mirror Mask");

                        result = await this.SaveMirrorMask(RETRYCOUNT);

                        if (!result)
                        {
                            this.InfoPopupMessage = string.Format("Save Settings \nUSB Mirror Mask Failed");
                            this.ShowInfoDialogFromAsync();
                            return;
                        }

                        break;
                }
            }

            // This line is also reached when Is1040Ready is false, in which case no report was
            // sent before the OK message.
            this.InfoPopupMessage = string.Format("Save Settings \nAuxiliary Port \nOK");

            TaskEx.Run(() =>
            {
                this.CloseActivePopUpCommand.Execute(true);
                this.ShowInfoDialogFromAsync(this);
            });
        }

        /// <summary>
        ///     Loads the virtual buttons.
        /// </summary>
        /// <param name="count">The count.</param>
        private async Task<ObservableCollection<VirtualButtonViewModel>> LoadVirtualButtons(int count)
        {
            var buttonList = new ObservableCollection<VirtualButtonViewModel>();

            // Indexes run from 0 to count - 1 and are passed to LoadVirtualButton as bytes.
            for (byte i = 0; i < count; i++)
            {
                var result = await this.LoadVirtualButton(i);
                // Reads are awaited one after another. The first failure shows a message with that
                // index and returns the buttons gathered so far, so the list can be shorter than
                // count.
                if (result.State == AcknowledgeState.Ok)
                {
                    // Raw.
                    var raw = new StringBuilder();

                    // Each keycode is a 16-bit value stored low byte first. For example, Data[7] =
                    // 0x01 and Data[6] = 0x2C give 0x012C, which is 300.
                    var x1 = ((uint)result.Data[7] << 8) | result.Data[6]; // keycode 1
                    var x2 = ((uint)result.Data[9] << 8) | result.Data[8]; // keycode 2

                    // filter out if keycodes are zero
                    if (x1 != 0 || (x2 != 0 && result.Data[0] == (int)OutFeatureReport.VirtualButtons))
                    {
                        var button = new VirtualButtonViewModel(result.Data[1], x1, x2);
                        // X comes from bytes 2 and 3 and Y from bytes 4 and 5, in the same
                        // low-byte-first order.
                        button.X = ((uint)result.Data[3] << 8) | result.Data[2];
                        button.Y = ((uint)result.Data[5] << 8) | result.Data[4];

                        // Get control
                        var length = result.Data[10];
                        // Byte 10 gives the length of the first control block, which starts at
                        // byte 11.
                        var data = Utility.SubArray(result.Data, 11, length);
                        button.Control0 = this.ControlToHex(data);

                        // Get control 2
                        length = result.Data[36];
                        // Byte 36 gives the length of the second control block, which starts at
                        // byte 37.
                        data = Utility.SubArray(result.Data, 37, length);
                        button.Control1 = this.ControlToHex(data);

                        for (var x = 0; x < result.Data.Length; x++)
                        {
                            // Raw lists every reply byte in decimal, each followed by a comma,
                            // including the last one (for example "5,1,0,").
                            raw.Append(string.Format("{0},", result.Data[x]));
                        }

                        button.Raw = raw.ToString();
                        buttonList.Add(button);
                    }
                }
                else
                {
                    this.InfoPopupMessage = string.Format("Load Settings \nVirtual Button {0} Failed", i);
                    this.ShowInfoDialogFromAsync();
                    return buttonList;
                }
            }

            return buttonList;
        }
    }
}
