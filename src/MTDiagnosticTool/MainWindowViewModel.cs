/*
 * View-model state for the auxiliary serial ports, with bindable properties that raise change
 * notifications when set. GetAuxParameters packs stop bits, data bits, parity and baud into one
 * 32-bit word, and the four Get…FromParams helpers read each field back out of that word.
 * GetMirrorMask and SetMirrorMask convert between the three COM1 mirror check boxes and a bit
 * mask. ControlFromHex and ControlToHex convert between byte arrays and plain hex text with no
 * separators, and each reverses the other.
 */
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
    public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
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
            // Unlike the neighbouring properties, setting this raises no change notification.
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
        /// Word layout: bit 31 holds stop bits, bits 30–29 hold parity, bit 28 holds data bits and
        /// bits 27–0 hold the baud rate; any baud bits above bit 27 are dropped.
        /// </summary>
        uint GetAuxParameters(byte stopBits, byte dataBits, byte parity, uint baud)
        {
            uint baudrate = baud & 0x0fffffff;
            // A value of 0 or 1 leaves bit 31 clear and 2 or more sets it, so 0 reads back as 1
            // through GetStopFromParams.
            uint stop = stopBits < 2 ? 0 : ((uint)1 << 31);
            // Only the two low bits of parity are kept, so values 0–3 survive the round trip.
            uint par = ((uint)parity & 0x3) << 29;
            // Bit 28 is set only when the low bit of the data-bit count is zero, so an even count
            // such as 8 sets it and an odd count such as 7 clears it. For example stopBits=1,
            // dataBits=8, parity=0, baud=9600 gives 0x10002580.
            uint data = (dataBits & 0x1) > 0 ? (uint)0 : ((uint)1 << 28);

            return stop | data | par | baudrate;
        }

        Parity GetParityFromParams(uint parms)
        {
            // The 2-bit field is turned into a decimal string such as "2" and parsed as a numeric
            // enum value, so a value with no named Parity member still parses.
            return (Parity)Enum.Parse(typeof(Parity), Convert.ToString((parms >> 29) & 0x3));
        }

        byte GetDataFromParams(uint parms)
        {
            // Only 7 or 8 can come back, so an odd count other than 7 is read back as 7 and an
            // even count as 8.
            return ((parms >> 28) & 0x1) > 0 ? (byte)8 : (byte)7;
        }

        byte GetStopFromParams(uint parms)
        {
            return ((parms >> 31) & 0x1) > 0 ? (byte)2 : (byte)1;
        }

        uint GetBaudFromParams(uint parms)
        {
            // Same 28-bit mask as GetAuxParameters, so 9600 packed with any flags reads back as
            // 9600.
            return parms & 0x0fffffff;
        }
        #region COM1 USB Mirror

        /// <summary>
        /// Bit 1 is touch, bit 2 is shape and bit 4 is SS; because ret starts at 0, the clearing
        /// branches leave it unchanged. For example, touch and SS checked gives 5.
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
        /// Inverse of GetMirrorMask. Bits above 4 are ignored, and each assignment goes through the
        /// property setter rather than the field.
        /// </summary>
        void SetMirrorMask(byte mask)
        {
            this.Com1UsbMirrorTouchIsChecked = ((mask & 0x1) == 0) ? false : true;
            this.Com1UsbMirrorShapeIsChecked = ((mask & 0x2) == 0) ? false : true;
            this.Com1UsbMirrorSSIsChecked = ((mask & 0x4) == 0) ? false : true;
        }
        #endregion

        #region Command methods

        byte[] ControlFromHex(string s)
        {
            byte[] b = new byte[0];
            try
            {
                // Inserts a comma after every two characters, so "0A1F" becomes "0A,1F,". An
                // odd-length string leaves a single trailing digit, so "ABC" yields 0xAB and 0x0C.
                var test = System.Text.RegularExpressions.Regex.Replace(s, ".{2}", "$0,");
                string[] hexVals = test.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // If a pair is not valid hex, Convert.ToByte throws before b is assigned, so the
                // catch returns the empty array.
                b = hexVals.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Convert.ToByte(x, 16)).ToArray();
            }


            catch (System.Exception)
            {
                return b;
            }

            return b;
        }

        string ControlToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte becomes exactly two uppercase digits with no separator, so the output
                // parses back through ControlFromHex unchanged; { 0x0A, 0xFF } becomes "0AFF".
                sb.Append(String.Format("{0}", data[i].ToString("X2")));
            }
            return sb.ToString();
        }

        #endregion

    }
}
