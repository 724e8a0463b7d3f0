using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using HidLibrary;
using System.Collections.Generic;
using System.Globalization;

namespace Telrero.USBLib
{
    public class TelreroUSB : IDisposable
    {
        // VID/PID match what's in the .inf file
        private const int VendorId = 0x2453;
        private const int ProductId = 0x0100;

        // Metro spec vendor specific page
        private const int Usage = 0x01;
        private const int UsagePage = 0x8C;

        internal const int USBTOUCH_NUMPKTS_LEGACY = 10;
        internal const int PACKET_LAST_BYTE = 62;
        public int maxContacts;

        private byte majorRevision;
        private byte minorRevision;

        private readonly Dictionary<int, Touch> touches = new Dictionary<int, Touch>();
        private readonly Dictionary<int, ShadowSenseShape> shapes = new Dictionary<int, ShadowSenseShape>();

        private BackgroundWorker bgWorker;
        private HidDevice device;
        private bool attached;
        private bool connectedToDriver;
        private bool disposed;
        private AutoResetEvent resetEvent = new AutoResetEvent(false);
        private Configuration deviceConfiguration;
        private StreamWriter streamPositionLog;
        private StreamWriter streamAngleLog;
        private StreamWriter streamRawLog;
        // The log state
        private bool logOn;

        // USB Device state
        private bool adminUsb;

        /* 
         * 
         * Creation and Destruction methods 
         * 
        */

        #region Creation/Destruction methods
        private static TelreroUSB telreroUSB;
        
        public TelreroUSB()
        {
        }

        /// <summary>
        /// This creates a single shared instance on first use. It is not thread-safe, and the
        /// public constructor still allows other instances.
        /// </summary>
        public static TelreroUSB Instance
        {
            get
            {
                if (telreroUSB == null)
                    telreroUSB = new TelreroUSB();
                return telreroUSB;
            }
        }
        #endregion

        #region Event Related Methods and Delegates

        public event EventHandler<TelreroShapeEventArgs> ShapeMoveEvent;

        public event EventHandler<TelreroShapeEventArgs> ShapeUpEvent;

        public event EventHandler<TelreroTouchEventArgs> TouchDownEvent;

        public event EventHandler<TelreroTouchEventArgs> TouchMoveEvent;

        public event EventHandler<TelreroTouchEventArgs> TouchUpEvent;
        
        public event EventHandler<PhysicalSizeChangedEventArgs> PhysicalSizeChanged;
        
        public event EventHandler<SetupChangedEventArgs> SensorStatusChanged;

        public event EventHandler<SetupChangedEventArgs> SetupChanged;

        public event EventHandler<SetupChangedEventArgs> RevisionNumberChanged;

        public event EventHandler<CameraSetupChangedEventArgs> CameraSetupChanged;

        public event EventHandler<WorkerBusyEventArgs> RunWorkerCompleted;

        public event EventHandler<AcknowledgeEventArgs> ReadAcknowledge;

        public event EventHandler<AcknowledgeEventArgs> WriteAcknowledge;

        public event EventHandler<CalibrationStatusEventArgs> CalibrationStatusChanged;

        public event EventHandler DeviceAttached;
        public event EventHandler DeviceRemoved;
        #endregion

        #region Parameters
        public Configuration DeviceConfiguration
        {
            get { return deviceConfiguration; }
            set { deviceConfiguration = value; }
        }

        public BackgroundWorker BackgroundWorker
        {
            get { return bgWorker; }
        }

        public bool IsConnected
        {
            get { return connectedToDriver; }
        }

        public bool AdminUsb
        {
            get { return adminUsb; }
            set { adminUsb = value; }
        }

        public bool LogOn
        {
            get { return logOn; }
            set
            {
                logOn = value;
                if (!logOn)
                {
                    CloseLogs();
                }
            }
        }

        public int VID
        {
            get { return VendorId; }
            set
            {

            }
        }

        public int PID
        {
            get { return ProductId; }
            set
            {

            }
        }

        public byte MajorRevision
        {
            get
            {
                // Version is split into major in the high byte and minor in the low byte. For
                // example, 0x0712 gives major 7 and minor 18, shown as "7.18".
                if (connectedToDriver)
                    return (byte)((device.Attributes.Version & 0xFF00) >> 8);
                return 0;
            }
            set
            {
                majorRevision = value;
            }
        }

        public byte MinorRevision
        {
            get
            {
                if (connectedToDriver)
                    return (byte)(device.Attributes.Version & 0xFF);
                return 0;
            }
        }

        public string RevisionNumber
        {
            get
            {
                // The minor part is padded to two digits so the string parses as a number that
                // orders correctly. For example, minor 5 gives "7.05", not "7.5".
                return String.Format("{0}.{1}", MajorRevision, MinorRevision.ToString().PadLeft(2, '0'));
            }
        }
     
        public string ProductString
        {
            get
            {
                if (connectedToDriver)
                    return device.Details.Product;
                return "Not Connected";
            }
        }

        public string MediaName
        {
            get
            {
                if (connectedToDriver && device.Details.MediaName != null)
                    return device.Details.MediaName.Trim();
                return "Not Connected";
            }
        }

        public string SerialNumberString
        {
            get
            {
                if (connectedToDriver)
                    return device.Details.Serial;
                return "Not Connected";
            }
        }

        public string ManufacturerString
        {
            get
            {
                if (connectedToDriver)
                    return device.Details.Manufacturer;
                return "Not Connected";
            }
        }
        #endregion

        #region Public Methods

        public void MonitorDeviceEvents(bool state)
        {
            if (connectedToDriver)
            {
                // This closes and disposes the connection before the flag is set. It only applies
                // while connected, and the device has to be opened again afterwards.
                DeviceRemovedHandler();
                device.MonitorDeviceEvents = state;
                CloseDevice();
            }
        }

        public bool SetPowerMode(byte[] data)
        {
            if (connectedToDriver)
            {
                return device.WriteFeatureData(data);
            }
            return false;
        }

        /*
        * Writes a feature report to the device
        */
        public bool WriteFeatureReport(byte[] data)
        {
            byte[] buffer = data;
            // This is parsed with InvariantCulture because RevisionNumber is built with a "."
            // separator. When disconnected it is "0.00", so the 0x03 to 0x1F prefixing is skipped.
            double rev = Double.Parse(RevisionNumber, CultureInfo.InvariantCulture);

            /* 
              0x8C Support Code. 1 will fix the lenth to 128 bytes.
              That is the only fixed length feature report that will be passed 
              through the windows digitizer drivers.
              Other values have variable lengths, such as:
              0x99 (0x03-0x1F) used by touch ic to read and write lut values.
              0x99 (0xFD-0xFE) we issue "get feature" calls after setting these.
             */
            if ((rev >= 7 && data[0] >= 0x03 && data[0] < 0x20) || data[0] == 0xff || data[0] == 0xfe)
            {
                // Firmware 7 and later expects these requests under report ID 0x20, so the
                // original ID byte is shifted one place right behind a new 0x20 prefix and the
                // last byte is dropped to keep the length. For example, { 0x05, a, b, 0 } is sent
                // as { 0x20, 0x05, a, b }.
                buffer = new byte[] { 0x20 }.Concat(data.Take(data.Length - 1)).ToArray();
            }
         
            if (connectedToDriver)
            {
                return device.WriteFeatureData(buffer);
            }
            return false;
        }

        /*
         * Reads a feature report in two seperate calls
         * Useful for reading configuration packets
        */
        public bool ReadFeatureReportEx(byte[] data)
        {
            double rev = Double.Parse(RevisionNumber, CultureInfo.InvariantCulture);

            // The condition must match the one in WriteFeatureReport, because the 0xff handshake
            // packet built below passes through that method and gets re-prefixed with 0x20 there.
            if ((rev >= 7 && data[0] >= 0x03 && data[0] < 0x20) || data[0] == 0xff || data[0] == 0xfd || data[0] == 0xfe)
            {
                /* New Firmware: Handshaking to send signal to the firmware updater.
                 * 
                 * 1. Read returns 0xff which tells us that we are in a new firmware and it 
                 *    knows to do it handshaking.
                 * 2. Write 0xff followed by a request for a read.  0xfd or 0xfe or 0x03-0x1F
                 * 3. Read returns 0x20 which is the ID we need to use.
                 * 4. Write template containing the same range of packets, but using 0x20 ID.
                  */

                // Send request to Read
                byte[] writePacket = new byte[OutFeatureReport.Output.GetLength()];
                writePacket[0] = 0xff;
                writePacket[1] = data[0];

                // Only 0xfd and 0x0E carry a sub-selector in data[1], which is passed along in the
                // third byte of the request.
                if (data[0] == 0xfd || data[0] == 0x0E)
                    writePacket[2] = data[1];

                WriteFeatureReport(writePacket);

                // Give firmware time to do magic
                Thread.Sleep(20);

                // Read Request
                data[0] = 0x20;
                if (connectedToDriver)
                {
                    // The reply starts with the 0x20 ID byte, and the loop below shifts everything
                    // down one place so callers see the payload from index 0. The last byte is
                    // left unchanged.
                    device.ReadFeatureData(data);

                    for (int i = 0; i < (data.Length - 1); i++)
                        data[i] = data[i + 1];

                    // This returns true even if the read itself failed, because ReadFeatureData's
                    // result is not checked on this path.
                    return true;
                }

                // Give firmware time to do magic
                Thread.Sleep(20);
            }

            else if (connectedToDriver)
            {
                return device.ReadFeatureData(data);
            }

            return false;
        }

        /* 
         * Reads a feature report, standard method for everything.
         * In 8.XX: Can read and write feature reports the same way.
        */
        public bool ReadFeatureReport(byte[] data)
        {
            if (connectedToDriver)
            {
                return device.ReadFeatureData(data);
            }
            return false;

        }

        /* 
         * This method will install the devcon in the application directory
         * and use those drivers. This is useful when USBUninstaller requires 
         * admin permission.
         */

        #region Legacy Uninstall Methods

        private bool Is64BitOperatingSystem()
        {
            bool is64Bit = false;
            if (Environment.OSVersion.Version.Major >= 6)
                is64Bit = Environment.Is64BitOperatingSystem;
            else if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 2)
                is64Bit = true;
            return is64Bit;
        }

        private bool DevCon()
        {
            
            try
            {
                //Determined operating system
                //Determine if we need the 32 or 64bit devcon drivers
                bool is64Bit = Is64BitOperatingSystem();

                //Check for devcon
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                //Convert VID and PID to hex to pass into the command line
                string VID = String.Format("{0:X}", VendorId);

                //Create a new process and start info
                //Process
                Process devconInstaller = new Process();
                //Add the properties we deser
                ProcessStartInfo devconStartInfo = new ProcessStartInfo();
                devconStartInfo.UseShellExecute = true;

                //Setup the uninstaller paramaters

                //Create the process
                Process devconUninstaller = new Process();

                //Create the properties
                ProcessStartInfo uninstallerStartInfo = new ProcessStartInfo();
                //Don't generate a window for this (use shell execute such that admin
                //permission may be inherited

                uninstallerStartInfo.UseShellExecute = true;

                /*When in manual mode the installer is just our 
                 * wrapper for the original IVT uninstaller for our devices
                */
                if (is64Bit)
                    uninstallerStartInfo.FileName = devconStartInfo.FileName = "devcon64.exe";
                else
                    uninstallerStartInfo.FileName = devconStartInfo.FileName = "devcon32.exe";

                //Set the working directory to the library location
                uninstallerStartInfo.WorkingDirectory = devconStartInfo.WorkingDirectory = dir;

                /*Set the argument list to remove the device with our VID PID
                * NOTE: Because of the wildcard the device will be removed even if we didn't PID it.
                * i.e. if we have multiple product ids, all of them will be removed. This is slightly
                * different behavior from the original IVT uninstaller.
                */
                uninstallerStartInfo.Arguments = devconStartInfo.Arguments = "/r remove *" + VID + "*";

                // Use the run as verb
                uninstallerStartInfo.Verb = devconStartInfo.Verb = "runas";


                // Hide the window and write no output to increase efficiency.
                uninstallerStartInfo.WindowStyle = devconStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                //Setup the rescan paramaters
                devconStartInfo.Arguments = "rescan";

                devconUninstaller.StartInfo = uninstallerStartInfo;
                devconInstaller.StartInfo = devconStartInfo;

                //Start the outer process
                devconUninstaller.Start();

                //Wait for it to exit so we can be assured that our VID was removed
                //perfectly
                devconUninstaller.WaitForExit();

                //Start the new process and wait to exit to be assured that the driver
                //got installed correctly
                if (devconInstaller.Start())
                {
                    devconInstaller.WaitForExit();
                    if (devconInstaller.ExitCode != 0)
                        return false;
                    else return true;
                }
                //This will occur and indicated the user
                //didn't opt to complete the actions with admin permission
                else Marshal.GetLastWin32Error();
                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }


        /* 
         * Uninstalls the devices, with Devcon when admin mode is set
        */

        public bool UninstallDevices()
        {
            // In admin mode, devcon is used instead of the bundled uninstaller executables.
            if (adminUsb)
                return DevCon();

            //Enclose with try/catch, failures will result in exceptions
            try
            {
                //Determined operating system
                //Determine if we need the 32 or 64bit devcon drivers
                bool is64Bit = Is64BitOperatingSystem();

                //Check for devcon
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                //Convert VID and PID to hex to pass into the command line
                string VID = String.Format("{0:X}", VendorId);
                string PID = String.Format("{0:X}", ProductId);

                //Create a new process and start info
                Process process = new Process();
                //Add the properties we deser
                ProcessStartInfo startInfo = new ProcessStartInfo();

                /*When in manual mode the a manual uninstaller is just
                 * slightly modified from that provided by IVT
                */
                if (is64Bit)
                    startInfo.FileName = dir + "\\USBUninstaller64.exe";
                else
                    startInfo.FileName = dir + "\\USBUninstaller32.exe";
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                // The uninstaller takes the vendor id and product id as uppercase hex without a
                // prefix, for example "2453 100".
                startInfo.Arguments = VID + " " + PID;

                // Hide the window and write no output to increase efficiency.
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                process.StartInfo = startInfo;

                if (process.Start())
                {
                    // Wait for this to finish first before trying to refresh with devcon!
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        return false;
                    else return true;
                }
                //This will occur and indicated the user
                //didn't opt to complete the actions with admin permission
                else Marshal.GetLastWin32Error();
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Open/Close driver interface

        /* 
         * A Zero device id causes tht Enumerate method to return all 
         * HID devices that have the expected VID, PID, Usage ID, and Usage Page.
         * This is the prefered method of connecting, as the rest of the quarry parameters
         * indicate the digitizer endpoint that we need.
        */
        public bool OpenDevice()
        {
            // The first HID interface matching the vendor, product, usage and usage page is taken,
            // which selects the vendor-specific endpoint rather than the standard digitizer.
            device = HidDevices.Enumerate(VendorId, Usage, UsagePage, ProductId).FirstOrDefault();
            if (device != null)
            {
                connectedToDriver = true;

                //Create background worker to do asynchrounous reading/writing to the driver
                bgWorker = new BackgroundWorker();
                bgWorker.WorkerSupportsCancellation = true;
                bgWorker.DoWork += BgWorker_DoWork;
                bgWorker.RunWorkerCompleted += BgWorker_RunWorkerCompleted;

                device.OpenDevice();
                device.Removed += DeviceRemovedHandler;
                device.MonitorDeviceEvents = true;
           
                // The report handler is attached only after the device is open and monitoring, so
                // no report arrives before attached is true.
                DeviceAttachedHandler();

                return true;
            }
            return false;
        }

        public void CloseDevice()
        {
            if (bgWorker != null)
            {
                bgWorker.DoWork -= BgWorker_DoWork;
                bgWorker.Dispose();
                bgWorker = null;
            }

            if (device != null)
            {
                device.Removed -= DeviceRemovedHandler;
                device.Stop();
                device.CloseDevice();
            }
            connectedToDriver = false;
            attached = false;
        }

        public void Stop()
        {
            if (device != null)
                this.device.Stop();
        }
        #endregion

        #region Cleanup methods
        /*
         * Methods for disconnecting a device
         * Doesn't necessarily need to be
         * called unless the process is
         * finishing.
         */

        public void Dispose()
        {
            Dispose(true);
           
            GC.SuppressFinalize(this);
        }

        ~TelreroUSB()
        {
            Dispose(false);
        }

        #endregion

        #endregion

        #region Private Methods
        private void DeviceAttachedHandler()
        {
            attached = true;

            if (DeviceAttached != null)
                DeviceAttached(this, EventArgs.Empty);
          
            device.ReadReportChanged += OnReport;      
        }

        /// <summary>
        /// Removal closes the device and disposes this object before DeviceRemoved is raised, so
        /// handlers see a disconnected instance.
        /// </summary>
        private void DeviceRemovedHandler()
        {
            attached = false;
            CloseDevice();
            Dispose();

            if (DeviceRemoved != null)
                DeviceRemoved(this, EventArgs.Empty);
        }

        // Decode incomming USB packet
        private void OnReport(object sender, ReadReportChangedEventArgs args)
        {
            HidReport report = args.HidReport;
            // Reports that arrive after a removal or close are ignored.
            if (!attached)
                return;
       
            /*
             * ParseState uses a switch case to determine
             * the appropriate course of action based on the 
             * report id of the data passed in.
           */
            if (report.Data.Length > PACKET_LAST_BYTE)
                ParseState(report);
        }

        private bool ParseState(HidReport report)
        {
            //Different packet types:
            switch ((InputReport)report.ReportId)
            {
                //Caters packets that have the SetupData id
                //Registered through the SetupData struct
                case InputReport.SetupData:

                    ParseSetupData(report.Data);
                    break;

                //Caters packets that have the CameraData id
                //Registered through the CameraData struct
                case InputReport.CameraData:

                    ParseCameraData(report.Data);
                    break;

                //Caters packets that have the TouchData id
                //Registered through the TouchData struct
                case InputReport.TouchData:
                ParseTouchData(report.Data);
                break;

                //Caters packets that have the ShapeData id
                //Registered through the Shape struct

                /*
                 * Because lifetime events of a touch are handled in a position event we do not
                 * do anything with a shape event, and that is just where the shape data is
                 * stored for individual touches.
                 */
                case InputReport.ShapeData:
                    ParseShapeData(report.Data);
                    break;

                //Caters packets that have the AngleData id
                //Used for internal logging
                case InputReport.AngleData:
                        ParseAngleData(report.Data);
                    break;

                //Caters packets that have the RawData id
                //Used for internal logging
                case InputReport.RawData:
                        ParseRawData(report.Data);
                    break;

                default:
                    return false;
            }
            return true;
        }

        private void ParseTouchData(byte[] buffer)
        {
            #region "shape"
            int position_x;
            int position_y;
            int contactWidth;
            int contactId;
            #endregion

            int contactNum = 0;
            int packetNumber = 0;
          
            // Byte 62 is the packet sequence number. Each packet carries up to 10 contacts, so
            // packet n covers contact ids n*10 to n*10+9. For example, packet 2 slot 3 becomes id
            // 23.
            packetNumber = buffer[PACKET_LAST_BYTE];

            maxContacts = USBTOUCH_NUMPKTS_LEGACY;
           // Contact ids are global across packets rather than per packet, so the same slot in
           // different packets never collides in the touches dictionary.
           contactNum =  packetNumber * USBTOUCH_NUMPKTS_LEGACY;
            if (contactNum > maxContacts)
                maxContacts = contactNum;
            
         
            double x;
            double y;
            Touch touch;

            // The loop is bounded by 10 slots of 6 bytes each, which covers bytes 0 to 59. Bytes
            // 60 and 61 are only logged, and byte 62 is the sequence number.
            for (int i = 0; i < USBTOUCH_NUMPKTS_LEGACY && i < maxContacts; ++i)
            {
                contactId = contactNum + i;
                //Store the x and y positions and the contact width 
                position_x = (buffer[i * 6 + 0] << 8) | buffer[i * 6 + 1];
                position_y = (buffer[i * 6 + 2] << 8) | buffer[i * 6 + 3];
                contactWidth = (buffer[i * 6 + 4] << 8) | buffer[i * 6 + 5];
               
                //Update the x and y positions based on screen resolution
                x = (double)position_x / 4095;
                y = (double)position_y / 4095;
                
                //Condition for finger press or lift
                if (position_x != 4095 || position_y != 4095 || contactWidth != 4095)
                {
                    //A touch already exist, update accordingly
                    if (touches.TryGetValue(contactId, out touch))
                    {
                        //Moving touch: Update the attributes and fire move event
                        if (contactWidth != 0)
                        {
                            touch.X = x;
                            touch.Y = y;
                            // The low 13 bits hold the contact size. The top three bits are flags
                            // decoded below: bits 15 and 14 for type, bit 14 for eraser, and bit
                            // 13 for hover.
                            touch.Width = contactWidth & 0x1FFF;
                            touch.State = TouchState.TouchMove;
                            touch.Type = (contactWidth & 0xC000) > 0 ? TouchType.Touch : TouchType.Stylus;
                            touch.Mode = (contactWidth & 0x4000) > 0 ? StylusMode.Erase : StylusMode.Draw;
                            touch.Hover = (contactWidth & 0x2000) > 0;
                            
                            //Update shape center match with touch 
                            if (shapes.ContainsKey(contactId))
                                shapes[contactId].TouchPoint = new Point(touch.X, touch.Y);

                            if (TouchMoveEvent != null)
                                TouchMoveEvent(this, new TelreroTouchEventArgs(touch.Clone()));
                        }
                    }

                    //A new touch, create it and fire events
                    /* 
                     * No logic for mouse click and drag, i.e. no event including
                     * a mouse button event
                    */
                    else
                    {
                        touch = new Touch();
                        touch.Id = contactId;
                        touch.X = x;
                        touch.Y = y;
                        touch.Width = contactWidth & 0x1FFF;
                        // The touch is added before the down event fires, so a handler that
                        // re-enters will already find the id present.
                        touches.Add(contactId, touch);

                        touch.State = TouchState.TouchDown;

                        touch.Type = (contactWidth & 0xC000) > 0 ? TouchType.Touch : TouchType.Stylus;
                        touch.Mode = (contactWidth & 0x4000) > 0 ? StylusMode.Erase : StylusMode.Draw;
                        touch.Hover = (contactWidth & 0x2000) > 0;
                        
                        if (TouchDownEvent != null)
                            TouchDownEvent(this, new TelreroTouchEventArgs(touch.Clone()));
                    }
                }
                //Remove the touch and fire events
                //This is encoded in firmware as well, touch up singnals even if no touch
                //is detected so this method filters out the important touches
                //Empty Packet, assumed up
                else if (touches.TryGetValue(contactId, out touch))
                {
                    touch.X = 0;
                    touch.Y = 0;
                    touch.Width = 0;
                    touch.State = TouchState.TouchUp;
                    touch.Type = (contactWidth & 0xC000) > 0 ? TouchType.Touch : TouchType.Stylus;
                    touch.Mode = (contactWidth & 0x4000) > 0 ? StylusMode.Erase : StylusMode.Draw;
                    touch.Hover = (contactWidth & 0x2000) > 0;
                 
                    if (TouchUpEvent != null)
                        TouchUpEvent(this, new TelreroTouchEventArgs(touch.Clone()));

                    //If there's a shape that coincide with this 
                    //point pass it to the ShapeUpEvent
                    if (shapes.ContainsKey(contactId))
                    {
                        if (ShapeUpEvent != null)
                            ShapeUpEvent(this, new TelreroShapeEventArgs(shapes[contactId]));

                        // The shape is removed only after ShapeUpEvent has been raised, so
                        // handlers still receive the shape object.
                        shapes.Remove(contactId);
                    }
                    touches.Remove(contactId);
                }
            }

            if (!LogOn) return;
            if (streamPositionLog == null)
            {
                EnableLog();
            }

            // TickCount wraps to a negative value after about 24.9 days. Masking off the sign bit
            // keeps the logged time non-negative.
            int elapsed_time = System.Environment.TickCount & int.MaxValue;
            streamPositionLog.Write(String.Format("{0}", elapsed_time));
            for (int i = 0; i < (USBTOUCH_NUMPKTS_LEGACY); i++)
            {
                //Store the x and y positions and the contact width 
                position_x = (buffer[i * 6 + 0] << 8) | buffer[i * 6 + 1];
                position_y = (buffer[i * 6 + 2] << 8) | buffer[i * 6 + 3];
                contactWidth = (buffer[i * 6 + 4] << 8) | buffer[i * 6 + 5];

                streamPositionLog.Write(String.Format(",{0:D4},{1:D4},{2:D4}", position_x, position_y, contactWidth));

            }

            streamPositionLog.Write(String.Format(",{0},{1}", buffer[60], buffer[61]));
            // Only packet 0 ends the line, so the packets of one frame accumulate on the line
            // started by the previous packet 0 write. If the first packet is not 0, the opening
            // line is partial.
            if (contactNum == 0)
            {
                streamPositionLog.WriteLine("");
            }

        }

        private void ParseShapeData(byte[] buffer)
        {
   
              int index = 0;
            ShadowSenseShape s = ExtractShape(buffer, index);
            if (ShapeMoveEvent != null && s != null)
            {
                if (touches.ContainsKey(s.Id))
                {
                    ShapeMoveEvent(this, new TelreroShapeEventArgs(s));
                }
            }
            // A shape report holds two 31-byte shape records, at offsets 0 and 31.
            index = 31;
            s = ExtractShape(buffer, index);
            if (ShapeMoveEvent != null && s != null)
            {
                if (touches.ContainsKey(s.Id))
                {
                    ShapeMoveEvent(this, new TelreroShapeEventArgs(s));
                }
            }
        
        }

        private ShadowSenseShape ExtractShape(byte[] buffer, int index)
        {
            int id = 0;
            int width = 0;
            int height = 0;
            int diagonal = 0;
            ShapeType shapeType;
            ShadowSenseShape ss = null;
            // 0xAA marks a valid shape record. Any other value yields null and no event.
            if (buffer[index] == 0xAA)
            {
                id = buffer[index + 1];
                shapeType = (ShapeType)buffer[index + 2];
                width = buffer[index + 3] << 8 | buffer[index + 4];
                height = buffer[index + 5] << 8 | buffer[index + 6];
                List<Point> vertices = new List<Point>();
                // Byte 11 is the vertex count, and vertices start at byte 12 with 4 bytes each. No
                // bound is checked, so a count above 4 in the second record, or above 12 in the
                // first, would read past the record.
                byte numVertices = buffer[index + 11];
                for (int i = 0; i < numVertices; i++)
                {
                    int vertexX = buffer[index + 12 + i * 4] << 8 | buffer[index + 12 + i * 4 + 1];
                    int vertexY = buffer[index + 12 + i * 4 + 2] << 8 | buffer[index + 12 + i * 4 + 3];
                    vertices.Add(new Point((double)vertexX / 4095, (double)vertexY / 4095));
                }

                
                if (shapes.ContainsKey(id))
                {
                    shapes[id].Type = shapeType;
                    shapes[id].VertexCount = numVertices;
                    shapes[id].Width = width;
                    shapes[id].Height = height;
                    shapes[id].Vertices = vertices;
                    // A stored shape is only returned while its touch is still down, so events
                    // never fire for a lifted contact.
                    if (touches.ContainsKey(id))
                        ss = shapes[id];
                }
                else
                {
                    ss = new ShadowSenseShape(id, shapeType, numVertices, width, height, diagonal, vertices, touches.ContainsKey(id) ? new Point(touches[id].X, touches[id].Y) : new Point());
                    // A shape is stored only if its touch exists. A shape that arrives before its
                    // touch down is still returned once but not kept.
                    if (touches.ContainsKey(id))
                        shapes.Add(id, ss);
                }
            }
            return ss;
        }

        private void ParseSetupData(byte[] buff)
        {
            // The two-byte header is big-endian, while the size fields that follow are
            // little-endian. For example, buff[2]=0x20 and buff[3]=0x03 give x = 0x0320 = 800.
            HeaderType headerType = (HeaderType)((buff[0] << 8) + buff[1]);
            switch (headerType)
            {
                case HeaderType.Size:
                    int x = (buff[3] << 8) + buff[2];
                    int y = (buff[5] << 8) + buff[4];
                    if (PhysicalSizeChanged != null)
                        PhysicalSizeChanged(this, new PhysicalSizeChangedEventArgs(x, y));

                    break;
                case HeaderType.ReadAck:
                    if (ReadAcknowledge != null)
                        ReadAcknowledge(this, new AcknowledgeEventArgs(buff[3], (AcknowledgeState)buff[2]));
                    break;
                case HeaderType.WriteAck:
                    if (WriteAcknowledge != null)
                        WriteAcknowledge(this, new AcknowledgeEventArgs(buff[3], (AcknowledgeState)buff[2]));
                    break;
                case HeaderType.Setup:
                    // Each Setup report replaces the whole configuration. Any earlier SensorBar or
                    // Camera objects, and the LED data gathered for them, are dropped.
                    DeviceConfiguration = new Configuration();
                    DeviceConfiguration.Rows = buff[2];
                    DeviceConfiguration.Columns = buff[3];
                    DeviceConfiguration.CamerasPerSensorBar = buff[4];
                    DeviceConfiguration.HorizontalLeds = buff[5];
                    DeviceConfiguration.VerticalLeds = buff[6];
                    DeviceConfiguration.CornerLeds = buff[7];
                    // This is the total LED count seen by each camera: the vertical LEDs on both
                    // sides per row, the horizontal LEDs per column, and two groups of corner
                    // LEDs. For example, with Rows=1, VerticalLeds=40, Columns=2,
                    // HorizontalLeds=60 and CornerLeds=4, the total is 80+120+8=208.
                    int totalLeds = DeviceConfiguration.Rows * DeviceConfiguration.VerticalLeds * 2 + DeviceConfiguration.Columns * DeviceConfiguration.HorizontalLeds + DeviceConfiguration.CornerLeds * 2;
                    for (int i = 0; i < DeviceConfiguration.Columns; i++)
                    {
                        SensorBar sensorBar = new SensorBar(i);
                        for (int j = 0; j < DeviceConfiguration.CamerasPerSensorBar; j++)
                        {
                            // The per-camera presence flags start at byte 8, grouped by sensor
                            // bar. Camera ids are assigned as bar*CamerasPerSensorBar+j, which
                            // ParseCameraData relies on when it divides by CamerasPerSensorBar.
                            if (buff[i * DeviceConfiguration.CamerasPerSensorBar + 8 + j] > 0)
                            {
                                sensorBar.Cameras.Add(new Camera(i * DeviceConfiguration.CamerasPerSensorBar + j, totalLeds));
                                DeviceConfiguration.ActiveCameras++;
                            }
                        }
                        DeviceConfiguration.SensorBars.Add(sensorBar);
                    }
                    if (SetupChanged != null)
                        SetupChanged(this, new SetupChangedEventArgs(DeviceConfiguration));
                    break;
                case HeaderType.Revision:
                    // Revision data can only be attached once a Setup report has created the
                    // sensor bars, so it is dropped until then.
                    if (DeviceConfiguration == null) return;
                    foreach (SensorBar sensorBar in DeviceConfiguration.SensorBars)
                    {
                        sensorBar.MajorRevisionNumber = buff[sensorBar.Id * 2 + 2];
                        sensorBar.MinorRevisionNumber = buff[sensorBar.Id * 2 + 3];
                    }
                    if (RevisionNumberChanged != null)
                        RevisionNumberChanged(this, new SetupChangedEventArgs(DeviceConfiguration));
                    break;
                case HeaderType.Status:


                    // Before any Setup has arrived, only an overall calibrating flag can be
                    // reported. Any of the 16 status bytes in a state other than done, zero,
                    // timeout, DFU or no communication counts as calibrating.
                    if (DeviceConfiguration == null)
                    {
                        //Checks to see if all the cameras are calibrating
                        int calibratingCount = 0;
                        for (int i = 0; i < 16; i++)
                        {
                            SensorBarStatus status = (SensorBarStatus)buff[i + 2];
                            if (status != SensorBarStatus.CalibrationDone &&
                                status != SensorBarStatus.Unconfigured &&
                                status != SensorBarStatus.CalibrationTimeout &&
                                status != SensorBarStatus.DFUMode &&
                                status != SensorBarStatus.NoCommunication)
                                calibratingCount++;
                        }
                        if (CalibrationStatusChanged != null)
                            CalibrationStatusChanged(this, new CalibrationStatusEventArgs(null, calibratingCount > 0));
                        return;
                    }

                    foreach (SensorBar sensorBar in DeviceConfiguration.SensorBars)
                        sensorBar.Status = buff[sensorBar.Id + 2];

                    // Parsing the numeric text means any byte value is accepted, including values
                    // with no named DevicePowerMode member.
                    DeviceConfiguration.PowerMode = (DevicePowerMode)
                        Enum.Parse(typeof(DevicePowerMode), string.Format("{0}", buff[18]));
                    if (SensorStatusChanged != null)
                        SensorStatusChanged(this, new SetupChangedEventArgs(DeviceConfiguration));
                    if (CalibrationStatusChanged != null)
                        CalibrationStatusChanged(this, new CalibrationStatusEventArgs(DeviceConfiguration, false));
                    break;

                default: break;
            }
        }

        private void ParseRawData(byte[] buffer)
        {
            // By pass raw packets if logging is disabled
            if (!LogOn)
                return;

            // Otherwise, log raw data
            if (streamRawLog == null)
            {
                EnableLog();
            }
            int elapsed_time = System.Environment.TickCount & int.MaxValue;
            streamRawLog.Write(String.Format("{0}", elapsed_time));
            int rawValue;
            // A raw packet holds 15 big-endian 32-bit words, covering bytes 0 to 59.
            int packets = 15;
            for (int i = 0; i < (packets); i++)
            {
                //Store the x and y positions and the contact width 
                rawValue = ((buffer[i * 4 + 0] << 24) | (buffer[i * 4 + 1] << 16) | (buffer[i * 4 + 2] << 8) | buffer[i * 4 + 3]);

                streamRawLog.Write(String.Format(",{0:D10}", rawValue));
                // A zero last word marks the end of a frame, which is when the line is ended.
                if (i == (packets - 1) && rawValue == 0)
                {
                    streamRawLog.WriteLine("");
                }
            }
        }
        private void ParseAngleData(byte[] buffer)
        {
            // By pass angle packets if logging is disabled
            if (!LogOn)
                return;

            // Otherwise, log angle data
            if (streamAngleLog == null)
            {
                EnableLog();
            }
            short angle;

            int elapsed_time = System.Environment.TickCount & int.MaxValue;

            streamAngleLog.Write(String.Format("{0}", elapsed_time));
            //Last packet index is the metadata, not required for logging
            for (int i = 0; i < (31); i++)
            {
                // The angle is a signed 16-bit big-endian value. 31 values cover bytes 0 to 61.
                angle = (short)((buffer[i * 2 + 0] << 8) | buffer[i * 2 + 1]);

                streamAngleLog.Write(String.Format(",{0:D4}", angle));
                if (i == (30) && angle == 0)
                {
                    streamAngleLog.WriteLine("");
                }

            }
        }


        private void ParseCameraData(byte[] buff)
        {
            HeaderType headerType = (HeaderType)((buff[0] << 8) + buff[1]);
            switch (headerType)
            {

                case HeaderType.Status:
                    break;
                case HeaderType.Setup:

                    if (DeviceConfiguration == null)
                        break;

                    byte camId = buff[2];

                    // This depends on the camera numbering set in ParseSetupData. For example,
                    // with 4 cameras per bar, camera 6 is on bar 1.
                    int sensorBarId = camId / DeviceConfiguration.CamerasPerSensorBar;
                    if (sensorBarId >= DeviceConfiguration.SensorBars.Count)
                        break;

                    Camera camera = DeviceConfiguration.SensorBars[sensorBarId].GetCameraById(camId);
                    if (camera == null)
                        break;

                    // The report carries up to 29 consecutive LED readings, starting at the 16-bit
                    // LED index in bytes 3 and 4.
                    int led_n = ((buff[3] << 8) | buff[4]);
                    int ledId = led_n;
                    int localCount = 0;

                    for (int i = 0; i < 29; i++)
                    {
                        ledId = led_n + localCount;
                        
                        //guard against index overflow
                        if (ledId >= camera.TotalLeds)
                            break;

                        // The top bit of each reading is the visibility flag, and the remaining 15
                        // bits are the sensor value.
                        Int16 sensorValue = ((short)(((buff[localCount * 2 + 5] << 8) + buff[localCount * 2 + 6]) & 0x7FFF));
                        // shift to 32bit boundary to get the sign bit
                        bool visibility = (buff[localCount * 2 + 5] & 0x80) == 0x80;

                        if (camera.Leds.ContainsKey(ledId))
                        {
                            camera.Leds[ledId] = new Led(ledId, sensorValue, visibility, LEDVisibilityStatus.Neutral);
                        }
                        else
                        {

                            try
                            {
                                camera.Leds.Add(ledId, new Led(ledId, sensorValue, visibility, LEDVisibilityStatus.Neutral));
                            }
                            catch (Exception)
                            {
                            }
                        }

                        localCount++;
                    }
                    // The setup event is raised only once the camera reports that all its LEDs are
                    // filled in, so partial updates stay silent.
                    if (camera.LedsReady && CameraSetupChanged != null)
                        CameraSetupChanged(this, new CameraSetupChangedEventArgs(camera));
                    break;
                default:
                    break;
            }
        }

        private void BgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (RunWorkerCompleted != null)
                RunWorkerCompleted(this, new WorkerBusyEventArgs(false));
        }

        // Thread to asynchronously send sensor bar calibration requests
        private void BgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (connectedToDriver)
            {
                // RunWorkerCompleted is also raised at the start, with busy set to true, so
                // subscribers can show a busy state.
                if (RunWorkerCompleted != null)
                    RunWorkerCompleted(this, new WorkerBusyEventArgs(true));

                var arg = e.Argument as byte[];
                device.WriteFeatureData(arg);
            }
            // The AutoResetEvent is signalled whether or not anything was written, including when
            // disconnected.
            resetEvent.Set();
        }


        #endregion

        #region Background requests

        public void SaveSettings(byte[] data)
        {
            int retries = 0;
            if (bgWorker != null)
            {
                // The loop waits up to about 11 tries of 20 ms, about 220 ms, for a previous
                // request. After that it gives up silently and the data is not sent.
                while (bgWorker.IsBusy)
                {
                    if (retries > USBTOUCH_NUMPKTS_LEGACY)
                        return;
                    retries++;
                    Thread.Sleep(20);
                }
                if (!bgWorker.IsBusy)
                    bgWorker.RunWorkerAsync(data);
            }
        }

        public void RequestCalibration()
        {
            int retries = 0;
            if (bgWorker != null)
            {
                while (bgWorker.IsBusy)
                {
                    if (retries > USBTOUCH_NUMPKTS_LEGACY)
                        return;
                    retries++;
                    Thread.Sleep(20);
                }
                if (!bgWorker.IsBusy)
                {
                    byte[] packet = new byte[OutFeatureReport.ResetCalibration.GetLength()];
                    packet[0] = (byte)OutFeatureReport.ResetCalibration;
                    bgWorker.RunWorkerAsync(packet);
                }
            }
        }

        public void RequestReboot()
        {
            int retries = 0;
            if (bgWorker != null)
            {
                // Cancellation only sets a flag that BgWorker_DoWork never checks, so a write
                // already in progress still runs to completion.
                if (bgWorker.IsBusy)
                    bgWorker.CancelAsync();

                while (bgWorker.IsBusy)
                {
                    // A reboot waits longer than other requests, up to about 51 tries of 20 ms,
                    // roughly 1 second.
                    if (retries > 50)
                        return;
                    retries++;
                    Thread.Sleep(20);
                }
                if (!bgWorker.IsBusy)
                {
                    byte[] packet = new byte[OutFeatureReport.Reset.GetLength()];
                    packet[0] = (byte)OutFeatureReport.Reset;
                    bgWorker.RunWorkerAsync(packet);
                }
            }
        }

        public void RequestSetup()
        {
            try
            {
                // When busy, the old worker is abandoned and replaced with a fresh one, so the
                // setup request is never blocked by an earlier write. The old write may still
                // finish alongside it. bgWorker being null throws here, and the catch swallows
                // that.
                if (bgWorker.IsBusy)
                {
                    if (RunWorkerCompleted != null)
                        RunWorkerCompleted(this, new WorkerBusyEventArgs(false));
                    bgWorker.CancelAsync();
                    bgWorker = new BackgroundWorker();
                    bgWorker.WorkerSupportsCancellation = true;
                    bgWorker.DoWork += BgWorker_DoWork;
                    bgWorker.RunWorkerCompleted += BgWorker_RunWorkerCompleted;
                }

                int retries = 0;
                if (bgWorker != null)
                {
                    while (bgWorker.IsBusy)
                    {
                        if (retries > 50)
                            return;
                        retries++;
                        Thread.Sleep(20);
                    }
                    if (!bgWorker.IsBusy)
                    {
                        byte[] packet = new byte[OutFeatureReport.Setup.GetLength()];
                        packet[0] = (byte)OutFeatureReport.Setup;
                        bgWorker.RunWorkerAsync(packet);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region "logging"
        private void EnableLog()
        {
            string log_angle_location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\\\Logs\\\\log_angle.txt";
            string log_position_location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\\\Logs\\\\log_position.txt";
            string log_raw_location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\\\Logs\\\\log_raw.txt";
            // Each time logging starts, all three log files are cleared, even when only one stream
            // was missing.
            if (File.Exists(log_position_location))
                File.Delete(log_position_location);
            if (File.Exists(log_angle_location))
                File.Delete(log_angle_location);
            if (File.Exists(log_raw_location))
                File.Delete(log_raw_location);
            // FileShare.ReadWrite lets the logs be opened by other programs while they are being
            // written.
            FileStream fileStreamPosition = new FileStream(log_position_location, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            streamPositionLog = new StreamWriter(fileStreamPosition);
            FileStream fileStreamAngle = new FileStream(log_angle_location, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            streamAngleLog = new StreamWriter(fileStreamAngle);
            FileStream fileStreamRaw = new FileStream(log_raw_location, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            streamRawLog = new StreamWriter(fileStreamRaw);
        }

        private void CloseLogs()
        {
            if (streamPositionLog != null)
            {
                try
                {
                    streamPositionLog.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                catch
                {
                }
                finally
                {
                    this.streamPositionLog = null;
                }
            }
            if (streamAngleLog != null)
            {
                try
                {
                    streamAngleLog.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                catch
                {
                }
                finally
                {
                    this.streamAngleLog = null;
                }
            }
            if (streamRawLog != null)
            {
                try
                {
                    streamRawLog.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                catch
                {
                }
                finally
                {
                    this.streamRawLog = null;
                }
            }
        }

        #endregion

        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing. DeviceRemovedHandler calls Dispose, so after a removal
            // this object stays marked as disposed.
            if (!this.disposed)
            {
                // The HID device is only closed on an explicit Dispose. The finalizer path only
                // closes the log streams.
                if (disposing)
                {
                    CloseDevice();
                }

                CloseLogs();

                this.disposed = true;
            }
        }
    }
}
