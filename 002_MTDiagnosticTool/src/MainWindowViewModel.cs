using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telrero.USBLib;
using MEFedMVVM.ViewModelLocator;
using Microsoft.Win32;
using Cinch;
using MahApps.Metro.Controls.Dialogs;
using Telerik.Windows.Controls;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Telrero.DFULib;
using System.ComponentModel.Composition;

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        public event EventHandler<TelreroShapeEventArgs> ShapeMoveEvent;

        public event EventHandler<TelreroShapeEventArgs> ShapeUpEvent;

        #region Aux Port Settings
        public bool Com1UsbMirrorShapeIsChecked
        {
            get { return com1UsbMirrorShapeIsChecked; }
            set
            {
                com1UsbMirrorShapeIsChecked = value;
                NotifyPropertyChanged(com1UsbMirrorShapeIsCheckedChangeArgs);
            }
        }

        public bool Com1UsbMirrorSSIsChecked
        {
            get { return com1UsbMirrorSSIsChecked; }
            set
            {
                com1UsbMirrorSSIsChecked = value;
                NotifyPropertyChanged(com1UsbMirrorSSIsCheckedChangeArgs);
            }
        }

        /// <summary>
        /// Specifies what USB Port 1 data data to mirror to Aux Port 2
        /// </summary>
        public byte Com1UsbMirrorMask
        {
            get { return com1UsbMirrorMask; }
            set { com1UsbMirrorMask = value; }
        }

        public ObservableCollection<uint> Com2BaudRates
        {
            get { return com2BaudRates; }
            set
            {
                com2BaudRates = value;
                NotifyPropertyChanged(com2BaudRateChangeArgs);
            }
        }

        public byte Com2DataBits
        {
            get { return com2DataBits; }
            set
            {
                com2DataBits = value;
                NotifyPropertyChanged(com2DataBitsChangeArgs);
            }
        }

        public byte Com2StopBits
        {
            get { return com2StopBits; }
            set
            {
                com2StopBits = value;
                NotifyPropertyChanged(com2StopBitsChangeArgs);
            }
        }

        public uint Com2BaudRate
        {
            get { return com2BaudRate; }
            set
            {
                com2BaudRate = value;
                NotifyPropertyChanged(com2BaudRateChangeArgs);
            }
        }

        public Parity Com2Parity
        {
            get { return com2Parity; }
            set
            {
                com2Parity = value;
                NotifyPropertyChanged(com2ParityChangeArgs);
            }
        }

        public bool Com2UsbMirrorTouchIsChecked
        {
            get { return com2UsbMirrorTouchIsChecked; }
            set
            {
                com2UsbMirrorTouchIsChecked = value;
                NotifyPropertyChanged(com2UsbMirrorTouchIsCheckedChangeArgs);
            }
        }

        public bool Com2UsbMirrorShapeIsChecked
        {
            get { return com2UsbMirrorShapeIsChecked; }
            set
            {
                com2UsbMirrorShapeIsChecked = value;
                NotifyPropertyChanged(com2UsbMirrorShapeIsCheckedChangeArgs);
            }
        }

        public bool Com2UsbMirrorSSIsChecked
        {
            get { return com2UsbMirrorSSIsChecked; }
            set
            {
                com2UsbMirrorSSIsChecked = value;
                NotifyPropertyChanged(com2UsbMirrorSSIsCheckedChangeArgs);
            }
        }
        /// <summary>
        /// Specifies what USB Port 2 data data to mirror to Aux Port 2
        /// </summary>
        public byte Com2UsbMirrorMask
        {
            get { return com2UsbMirrorMask; }
            set { com2UsbMirrorMask = value; }
        }
        #endregion
        

        /// <summary>
        /// Packs the aux port settings into one word: bit 31 is the stop-bit flag, bits 30-29 the
        /// parity, bit 28 the data-bit flag and bits 27-0 the baud rate. Baud rates above
        /// 0x0FFFFFFF are truncated to the low 28 bits.
        /// </summary>
        uint GetAuxParameters(byte s, byte d, byte p, uint b)
        {
            uint baudrate = b & 0x0fffffff;
            // Any stop-bit value below 2 clears bit 31, so 0 and 1 both encode as one stop bit.
            uint stop = s < 2 ? 0 : ((uint)1 << 31);
            uint par = ((uint)p & 0x3) << 29;
            // Bit 28 is set only when the low bit of the data-bit count is zero, so an even count
            // such as 8 sets it and an odd count such as 7 clears it. For example s=1, d=8, p=0,
            // b=9600 gives 0x10002580.
            uint data = (d & 0x1) > 0 ? (uint)0 : ((uint)1 << 28);

            return stop | data | par | baudrate;
        }

        Parity GetParityFromParams(uint parms)
        {
            // Parity is parsed from the decimal text of bits 30-29, so the enum must have members
            // with the values 0 to 3 or the parse throws.
            return (Parity)Enum.Parse(typeof(Parity), Convert.ToString((parms >> 29) & 0x3));
        }

        byte GetDataFromParams(uint parms)
        {
            // Inverse of the bit 28 rule above: a set bit reads back as 8 data bits, a clear bit
            // as 7.
            return ((parms >> 28) & 0x1) > 0 ? (byte)8 : (byte)7;
        }

        byte GetStopFromParams(uint parms)
        {
            return ((parms >> 31) & 0x1) > 0 ? (byte)2 : (byte)1;
        }

        uint GetBaudFromParams(uint parms)
        {
            return parms & 0x0fffffff;
        }
        #region COM1 USB Mirror

        /// <summary>
        /// Builds the mirror mask from the three COM1 checkboxes: bit 0 is touch, bit 1 is shape
        /// and bit 2 is SS. For example touch and SS checked gives 5.
        /// </summary>
        int GetMirrorMask()
        {
            int ret = 0;
            ret = com1UsbMirrorTouchIsChecked ? ret | 1 : ret & ~1;
            ret = com1UsbMirrorShapeIsChecked ? ret | 2 : ret & ~2;
            ret = com1UsbMirrorSSIsChecked ? ret | 4 : ret & ~4;
            return ret;
        }

        /// <summary>
        /// Inverse of GetMirrorMask; bits above bit 2 of the mask are ignored.
        /// </summary>
        void SetMirrorMask(byte mask)
        {
            this.Com1UsbMirrorTouchIsChecked = ((mask & 0x1) == 0) ? false : true;
            this.Com1UsbMirrorShapeIsChecked = ((mask & 0x2) == 0) ? false : true;
            this.Com1UsbMirrorSSIsChecked = ((mask & 0x4) == 0) ? false : true;
        }
        #endregion

        #region Command methods

        async void ExecuteLoadAuxConfig(object args)
        {
            // Aux port values are filled in before the mirror mask is read.
            await LoadAuxPort();

            var acknowledge = await LoadUSBMirrorMask();
            // The first byte of the reply is applied before the state is checked, so Value must be
            // a non-empty array even when the load does not succeed.
            this.SetMirrorMask(acknowledge.Value[0]);

            //Verify our defaults were loaded properly
            if (acknowledge.State == AcknowledgeState.Success)
            {
                // Virtual buttons are only loaded when the device path does not contain this
                // product id.
                if (!device.HidDevice.Path.Contains("Telrero&PID_0901"))
                {
                    acknowledge = await LoadVirtualButton(1);
                    if (acknowledge.State == AcknowledgeState.Success)
                    {
                        // The collection is rebuilt from the exports before LoadVirtualButtons
                        // runs, so the button at index id - 1 exists when each load writes to it.
                        VirtualButtons = new ObservableCollection<VirtualButtonViewModel>((App.Current as App).Bootstrapper.ExportProvider
                        .GetExportedValues<VirtualButtonViewModel>());
                        for (int i = 0; i < VirtualButtons.Count; i++)
                        {
                            // Each lambda is a new delegate instance, so the removal matches no
                            // earlier handler and does not stop a handler from being added twice.
                            VirtualButtons[i].ShapeMoveEvent -= (sender, e) => { this.ShapeMoveEvent(sender, e); };
                            VirtualButtons[i].ShapeMoveEvent += (sender, e) => { this.ShapeMoveEvent(sender, e); };
                            VirtualButtons[i].ShapeUpEvent -= (sender, e) => { this.ShapeUpEvent(sender, e); };
                            VirtualButtons[i].ShapeUpEvent += (sender, e) => { this.ShapeUpEvent(sender, e); };
                        }
                        // If loading button 2 does not succeed, this returns null and replaces the
                        // collection with null.
                        VirtualButtons = await LoadVirtualButtons(VirtualButtons.Count);
                    }
                    else
                    {
                        MessageBox.Show("Virtual buttons load failure", MessageBoxImage.Stop.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        async void ExecuteSaveAuxConfig(object args)
        {
            // The four settings are read from the TelreroStatus5 to TelreroStatus8 buffers and
            // repacked into a single parameter word before they are sent.
            AcknowledgeState acknowledge = await SaveAuxPort(new SettingsModel
                                                            {
                                                                BaudRate = (uint)GetDataBuffer(InFeatureReport.TelreroStatus5),
                                                                DataBits = (byte)GetDataBuffer(InFeatureReport.TelreroStatus6),
                                                                Parity = (Telrero.USBLib.Parity)GetDataBuffer(InFeatureReport.TelreroStatus7),
                                                                StopBits = (byte)GetDataBuffer(InFeatureReport.TelreroStatus8)
                                                            });

            if (acknowledge != AcknowledgeState.Success)
                MessageBox.Show("Aux Port Save Failure", MessageBoxImage.Stop.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);

            acknowledge = await SaveMirrorMask();
            if (acknowledge != AcknowledgeState.Success)
                MessageBox.Show("Mirror Mask Save Failure", MessageBoxImage.Stop.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);

            // This only tests the result of the mirror mask save. SaveMirrorMask always returns
            // Success, so this branch runs even when the aux port save has failed.
            if (acknowledge == AcknowledgeState.Success)
            {
                if (!device.HidDevice.Path.Contains("Telrero&PID_0901"))
                {
                    acknowledge = await SaveVirtualButtons(VirtualButtons[0]);
                    if (acknowledge != AcknowledgeState.Success)
                    {
                        MessageBox.Show("Virtual buttons save failure", MessageBoxImage.Stop.ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                if (PeerDevice != null)
                {
                    // Indexes 0 and 1 are used directly, so two buttons must be present whenever
                    // the collection is non-empty.
                    for (int i = 0; i < 2; i++)
                    {
                        if (VirtualButtons != null && VirtualButtons.Count > 0)
                            VirtualButtons[i].ShapeControlConfig = SetControl(GetControl(VirtualButtons[i].ShapeControlConfig));
                    }
                    await SendVirtualButtons(VirtualButtons);
                    await SendMirrorMask();
                    device.SetBuffer(30, null);
                }
            }
        }

        /// <summary>
        /// Splits a hex string into two-character pairs, for example "0A1B" gives {0x0A, 0x1B}. An
        /// odd trailing character is parsed on its own, and any parse error returns an empty array.
        /// </summary>
        byte[] GetControl(string s)
        {
            byte[] b = new byte[0];
            try
            {
                var test = System.Text.RegularExpressions.Regex.Replace(s, ".{2}", "$0,");
                string[] hexVals = test.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                b = hexVals.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Convert.ToByte(x, 16)).ToArray();
            }


            catch (System.Exception)
            {
                return b;
            }

            return b;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, for example {0x0A, 0x1B} gives "0A1B".
        /// </summary>
        string SetControl(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(String.Format("{0}", data[i].ToString("X2")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads button 2, then adds a button and calls itself until the collection holds count
        /// items. Only the first call's result is returned; a failure inside a nested call is not
        /// returned.
        /// </summary>
        async Task<ObservableCollection<VirtualButtonViewModel>> LoadVirtualButtons(int count)
        {
            var acknowledge = await LoadVirtualButton(2); if (acknowledge.State != AcknowledgeState.Success) return null;
            if (VirtualButtons.Count < count)
            {
                VirtualButtons.Add(new VirtualButtonViewModel());
                // This wires only the newly added item at index count - 1, which is the last item
                // only when a single item is missing.
                this.VirtualButtons[count - 1].ShapeMoveEvent -= (sender, e) => { this.ShapeMoveEvent(sender, e); };
                this.VirtualButtons[count - 1].ShapeMoveEvent += (sender, e) => { this.ShapeMoveEvent(sender, e); };
                this.VirtualButtons[count - 1].ShapeUpEvent -= (sender, e) => { this.ShapeUpEvent(sender, e); };
                this.VirtualButtons[count - 1].ShapeUpEvent += (sender, e) => { this.ShapeUpEvent(sender, e); };
                await LoadVirtualButtons(count);
            }
            return VirtualButtons;
        }

        async Task<AcknowledgeEventArgs> LoadVirtualButton(byte id)
        {
            AcknowledgeEventArgs acknowledge = await LoadCOMReportAsync(InFeatureReport.TelreroStatus2, id);
            if (acknowledge.State != AcknowledgeState.Success)
            {
                if (acknowledge.State != AcknowledgeState.Pending)
                    MessageBox.Show("Virtual buttons load failure.", MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return acknowledge;
            }

            // Status2 layout: byte 0 is the show state, bytes 1-3 the RGB colour, byte 4 the
            // position, bytes 5-6 the big-endian rotation, and bytes from 7 on the start of the
            // control data.
            VirtualButtons[id - 1].ShowState = (ShapeStateMask)acknowledge.Value[0];
            VirtualButtons[id - 1].ShapeColor = (acknowledge.Value[1] << 16) + (acknowledge.Value[2] << 8) + acknowledge.Value[3];
            VirtualButtons[id - 1].ShapePosition = (VirtualPosition)acknowledge.Value[4];
            VirtualButtons[id - 1].ShapeRotation = (acknowledge.Value[5] << 8) + acknowledge.Value[6];

            List<byte> bytes = new List<byte>();
            for (int i = 7; i < acknowledge.Value.Length; i++)
                bytes.Add(acknowledge.Value[i]);
            acknowledge = await LoadCOMReportAsync(InFeatureReport.TelreroStatus3, id);

            if (acknowledge.State != AcknowledgeState.Success)
            {
                if (acknowledge.State != AcknowledgeState.Pending)
                    MessageBox.Show("Virtual buttons load failure.", MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return acknowledge;
            }

            // Inserting each byte at index 0 puts the Status3 bytes in reverse order ahead of the
            // Status2 tail. For example a tail of {A} and a Status3 reply of {B, C} gives {C, B,
            // A}.
            foreach (var b in acknowledge.Value)
                bytes.Insert(0, b);

            var control = SetControl(bytes.ToArray());

            VirtualButtons[id - 1].ShapeControlConfig = control;

            return acknowledge;
        }

        async Task<AcknowledgeState> SaveVirtualButtons(VirtualButtonViewModel vb)
        {
            AcknowledgeState acknowledgeState = AcknowledgeState.Pending;
            // Button 2 is only written when COM2 shape mirroring is checked; otherwise it counts
            // as a success without any write.
            if (vb.ID == 2 && !(bool)Com2UsbMirrorShapeIsChecked)
                return AcknowledgeState.Success;

            if (vb.ID < 2)
            {
                // Button 1 is staged in the Status0 buffer using the same field order as
                // SendVirtualButton.
                var d = device.InFeatureReports[InFeatureReport.TelreroStatus0].Value;
                d[0] = vb.ID;
                d[1] = (byte)((vb.ShapeColor >> 16) & 0xFF);

                d[2] = (byte)((vb.ShapeColor >> 8) & 0xFF);
                d[3] = (byte)((vb.ShapeColor) & 0xFF);
                d[4] = (byte)vb.ShowState;
                d[5] = (byte)vb.ShapePosition;
                d[6] = (byte)((vb.ShapeRotation >> 8) & 0xFF);
                d[7] = (byte)((vb.ShapeRotation) & 0xFF);
                device.InFeatureReports[InFeatureReport.TelreroStatus0].Value = d;
            }

            if (device.IsConnected && !vb.IsSaving)
            {
                try
                {
                    // Only buttons with an ID above 1 write their control configuration. When
                    // button 1 is passed, the result stays Pending, which the caller treats as a
                    // save failure.
                    if (vb.ID > 1 && acknowledgeState != AcknowledgeState.Failed)
                        acknowledgeState = await vb.WriteControlConfigurationToDevice(Convert.ToInt32(vb.ShapeControlConfig));
                }
                catch { acknowledgeState = AcknowledgeState.Failed; }
            }

            return acknowledgeState;
        }

        async Task<bool> SendVirtualButtons(ObservableCollection<VirtualButtonViewModel> vbs)
        {
            try
            {
                // Stops at the first button that fails to send and returns false.
                foreach (var item in vbs)
                {
                    var result = await SendVirtualButton(item);
                    if (!result)
                        throw new Exception();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        async Task<bool> SendVirtualButton(VirtualButtonViewModel vb)
        {
            return await TaskEx.Run(() =>
            {
                return device.SetBuffer(Messages.SET_VB, new byte[] { vb.ID, (byte)((vb.ShapeColor >> 16) & 0xFF), (byte)((vb.ShapeColor >> 8) & 0xFF), (byte)((vb.ShapeColor) & 0xFF), (byte)vb.ShowState, (byte)vb.ShapePosition, (byte)((vb.ShapeRotation >> 8) & 0xFF), (byte)((vb.ShapeRotation) & 0xFF) });
            });
        }

        async Task<AcknowledgeEventArgs> LoadUSBMirrorMask()
        {
            AcknowledgeEventArgs acknowledge = await LoadCOMReportAsync(InFeatureReport.TelreroStatus7, 0x2);
            if (acknowledge.State != AcknowledgeState.Success)
            {
                if (acknowledge.State != AcknowledgeState.Pending)
                    MessageBox.Show("USB mirror mask load failure.", MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    acknowledge = await LoadCOMReportAsync(InFeatureReport.TelreroStatus7, 0x2);
                return acknowledge;
            }
            return acknowledge;
        }

        async Task<bool> SendMirrorMask()
        {
            return await TaskEx.Run(() => device.SetBuffer(Messages.SET_USB_MIRROR_TO_SS_MASK, new byte[] { (byte)GetMirrorMask() }));
        }

        /// <summary>
        /// This only stages the mask in the local Status7 buffer and sends nothing to the device,
        /// which is why it always reports Success.
        /// </summary>
        async Task<AcknowledgeState> SaveMirrorMask()
        {
            var d = GetDataBuffer(InFeatureReport.TelreroStatus7);
            d[0] = (byte)GetMirrorMask();
            SetDataBuffer(InFeatureReport.TelreroStatus7, d);

            return AcknowledgeState.Success;
        }

        async Task<AcknowledgeState> SaveAuxPort(SettingsModel sm)
        {
            return await TaskEx.Run(() =>
            {
                try
                {
                    // The packed word is split with the machine's byte order, which is
                    // little-endian on x86 and x64. Each byte goes to its own buffer, Status5 to
                    // Status8, and the same four bytes are sent with SET_AUX_CONFIG.
                    byte[] parms = BitConverter.GetBytes(GetAuxParameters(sm.StopBits, sm.DataBits, (byte)sm.Parity, sm.BaudRate));
                    var checksum = new byte[4];
                    for (int i = 0; i < parms.Length; i++)
                    {
                        checksum[i] = parms[i];
                        SetDataBuffer(InFeatureReport.TelreroStatus5 + i, new byte[] { parms[i] });
                    }

                    return SetBuffer(Messages.SET_AUX_CONFIG, checksum);
                }
                catch (Exception)
                {
                    return AcknowledgeState.Failed;
                }
            });
        }

        async Task<bool> LoadAuxPort()
        {
            return await TaskEx.Run(() =>
            {
                try
                {
                    // Each buffer is decoded as a whole packed word, even though SaveAuxPort
                    // stores one byte of that word in each buffer.
                    Com2BaudRate = GetBaudFromParams((uint)GetDataBuffer(InFeatureReport.TelreroStatus5));
                    Com2DataBits = GetDataFromParams((uint)GetDataBuffer(InFeatureReport.TelreroStatus6));
                    Com2StopBits = GetStopFromParams((uint)GetDataBuffer(InFeatureReport.TelreroStatus7));
                    Com2Parity = GetParityFromParams((uint)GetDataBuffer(InFeatureReport.TelreroStatus8));
                }
                catch (Exception)
                {
                    return false;
                }

                return true;


            });
        }
        #region InFeatureReport Aso
        /// <summary>
        /// An id of 0xFF means the report is read with no id. Devices with vendor id 0x5343 take
        /// the id as an argument; other devices get it written into byte 0 of the report before the
        /// read.
        /// </summary>
        async Task<AcknowledgeEventArgs> LoadCOMReportAsync(InFeatureReport report, byte id = 0xFF)
        {
            AcknowledgeEventArgs acknowledge;
            if (id == 0xFF)
            {
                try
                {
                    acknowledge = new AcknowledgeEventArgs() { State = GetReportAsync(report), Value = device.InFeatureReports[report].Value };
                }
                catch { acknowledge = new AcknowledgeEventArgs() { State = AcknowledgeState.Pending }; }
                return acknowledge;
            }
            if (device.HidDevice.VendorId == 0x5343)
            {
                try
                {
                    acknowledge = new AcknowledgeEventArgs() { State = GetReportAsync(report, id), Value = device.InFeatureReports[report].Value };
                }
                catch { acknowledge = new AcknowledgeEventArgs() { State = AcknowledgeState.Pending }; }
                return acknowledge;
            }

            byte[] value = device.InFeatureReports[report].Value;
            value[0] = id;
            device.InFeatureReports[report].Value = value;
            try
            {
                acknowledge = new AcknowledgeEventArgs() { State = GetReportAsync(report), Value = device.InFeatureReports[report].Value };
            }
            catch { acknowledge = new AcknowledgeEventArgs() { State = AcknowledgeState.Pending }; }
            return acknowledge;
        }

        #endregion
        #endregion

    }
}
