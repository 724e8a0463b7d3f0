/*
 * Removes present USB devices whose interface path contains given vendor and product ID strings,
 * then triggers a device rescan. Uninstall builds one SetupAPI device information set, walks its
 * interfaces, reads each path through GetDevicePath, and calls the class installer's remove
 * function on matches before destroying the set. ScanForHardwareChanges works on its own: it
 * locates the root device node, re-enumerates it and returns the configuration manager result
 * code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace USBUninstaller64
{
    class Uninstaller
    {
        private const int DIGCF_PRESENT = 0x02;
        private const int DIGCF_DEVICEINTERFACE = 0x10;
        private const int DI_NEEDRESTART = 0x80;
        private const int DI_NEEDREBOOT = 0x100;

        /// <summary>
        /// Empty until the first read of HidClassGuid, which fills it from HidD_GetHidGuid and
        /// reuses it afterwards.
        /// </summary>
        private static Guid _hidClassGuid = Guid.Empty;
        private static Guid usbClassGuid = new Guid("{A5DCBF10-6530-11D2-901F-00C04FB951ED}");
        private static Guid HidClassGuid
        {
            get
            {
            	if ( _hidClassGuid.Equals( Guid.Empty ) ) 
            		NativeMethods.HidD_GetHidGuid(ref _hidClassGuid);
            		
                return _hidClassGuid;
            }
        }
        
        public static void Uninstall( string vid, string pid )
        {
        	int removedDevices = 0;
        	
        	IntPtr deviceInfoSet = new IntPtr(NativeMethods.INVALID_HANDLE_VALUE);
        	try {
	        	// DIGCF_PRESENT limits the set to attached devices, and DIGCF_DEVICEINTERFACE
	        	// makes usbClassGuid an interface class, so the set holds the devices that expose
	        	// that interface.
	        	deviceInfoSet = NativeMethods.SetupDiGetClassDevs( ref usbClassGuid, null, 0, DIGCF_DEVICEINTERFACE | DIGCF_PRESENT );
	            if (deviceInfoSet.ToInt64() != NativeMethods.INVALID_HANDLE_VALUE)
	            {
	            	NativeMethods.SP_DEVINFO_DATA deviceInfoData = CreateDeviceInfoData();
	            	
	            	List<String> devicePaths = new List<String>();
	            	
	            	int i = 0;
	            	while (NativeMethods.SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData))
	                {
	            		i ++;

		            	NativeMethods.SP_DEVICE_INTERFACE_DATA interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
		                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
		                
		                int ix = 0;
		                
		                // Passing 0 for the device data enumerates every interface of the class in
		                // the whole set, not just the outer device's. Each outer pass therefore
		                // repeats the same paths, and devicePaths lets each path be handled only
		                // once.
		                while ( NativeMethods.SetupDiEnumDeviceInterfaces( deviceInfoSet, 0, ref usbClassGuid, ix, ref interfaceData) )
		                {
		                	ix ++;
		                	
		                	// The path comes back with the matching device's info written into
		                	// deviceInfoData, so the removal below acts on the device that owns this
		                	// interface, not on the outer loop's device.
		                	string devicePath = GetDevicePath(deviceInfoSet, interfaceData, ref deviceInfoData);
		                	
		                	// A null path, from a failed detail call, is recorded once like any
		                	// other path and never matches.
		                	if ( devicePaths.Any( x => x == devicePath ) == true )
		                		continue;
		                	
		                	devicePaths.Add( devicePath );
		                	
		                	// Matching is a case-sensitive substring test on the path, so the
		                	// arguments must appear in it exactly as passed; "VID_1234" and
		                	// "PID_5678" match a path containing both.
		                	if ( devicePath != null && devicePath.Contains( vid ) && devicePath.Contains( pid ) )
		                	{
				                Console.Write("Uninstalling:  ");
				                Console.WriteLine(devicePath);
				                
			                	// DIF_REMOVE acts on deviceInfoData as GetDevicePath filled it. A
			                	// failure is printed with its Win32 error in hex and does not stop
			                	// the loop.
			                	if ( NativeMethods.SetupDiCallClassInstaller( NativeMethods.DIF_REMOVE, deviceInfoSet, ref deviceInfoData ) == false ) {
			                		int lastError = Marshal.GetLastWin32Error();
			                		Console.WriteLine(" Error: " + lastError.ToString("X") + " !!!");
			                	}
			                	else {
			                		Console.WriteLine("OK");
			                		removedDevices ++;
			                	}
		                	}
        	
		                }
	                }
	            	
	            	// An exception releases the list in the catch below.
	            	NativeMethods.SetupDiDestroyDeviceInfoList( deviceInfoSet );
	            	
	                // The count is printed in hex, so 16 removals show as 10.
	                Console.WriteLine("Removed " + removedDevices.ToString("X") + " Devices" );
	            }
        	}
        	catch (Exception) {
        		// If SetupDiGetClassDevs itself threw, the handle still holds the invalid value
        		// and nothing is destroyed; in every case the exception is swallowed.
        		if (deviceInfoSet.ToInt64() != NativeMethods.INVALID_HANDLE_VALUE)
        			NativeMethods.SetupDiDestroyDeviceInfoList( deviceInfoSet );
        	}
        }
        
        private static NativeMethods.SP_DEVINFO_DATA CreateDeviceInfoData()
        {
            var deviceInfoData = new NativeMethods.SP_DEVINFO_DATA();
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);

            deviceInfoData.DevInst = 0;
            deviceInfoData.ClassGuid = Guid.Empty;
            deviceInfoData.Reserved = IntPtr.Zero;
            return deviceInfoData;
        }
		
        private static string GetDevicePath(IntPtr deviceInfoSet, NativeMethods.SP_DEVICE_INTERFACE_DATA deviceInterfaceData, ref NativeMethods.SP_DEVINFO_DATA deviceInfoData )
        {
            var size = 0;

            // Size is the cbSize of the detail structure's fixed part as SetupAPI expects it: 4
            // plus one character in 32-bit processes and 8 in 64-bit ones, not the size of the
            // whole managed structure.
            var detailData = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA {
                                                Size = IntPtr.Size == 4
                                                           ? 4 + Marshal.SystemDefaultCharSize
                                                           : 8
                                                       };

            // This first call passes no buffer and only learns the required size in size; its
            // failing result is expected and ignored.
            NativeMethods.SetupDiGetDeviceInterfaceDetailBuffer(
                                deviceInfoSet, ref deviceInterfaceData,  IntPtr.Zero, 0, ref size, IntPtr.Zero);

            var success = NativeMethods.SetupDiGetDeviceInterfaceDetail(
                deviceInfoSet, ref deviceInterfaceData, ref detailData, size, ref size, ref deviceInfoData);

            if (!success)
                return null;

            return detailData.DevicePath;
        }
        
        /// <summary>
        /// Prints PROCESSOR_ARCHITECTURE, then checks whether the current Windows identity is in
        /// the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            Console.WriteLine(System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToString());
            
            WindowsIdentity current = WindowsIdentity.GetCurrent();
            if (current == null)
                return false;
            return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
        }
        
        /// <summary>
        /// Reads the device's install parameters and returns true when either the restart flag or
        /// the reboot flag is set; a failed read is printed and counts as no reboot needed.
        /// </summary>
        private static bool NeedReboot( IntPtr deviceInfoSet, ref NativeMethods.SP_DEVINFO_DATA DeviceInfoData, ref NativeMethods.SP_DEVINSTALL_PARAMS DeviceInstallParams )
        {
        	if ( NativeMethods.SetupDiGetDeviceInstallParams( deviceInfoSet, ref DeviceInfoData, ref DeviceInstallParams ) == false ) {
        		int lastError = Marshal.GetLastWin32Error();
                Console.WriteLine(" SetupDiGetDeviceInstallParams Error: " + lastError.ToString("X") + " !!!");

                return false;
        	}

        	if ( 	((DeviceInstallParams.Flags & DI_NEEDRESTART) == DI_NEEDRESTART) ||
        ((DeviceInstallParams.Flags & DI_NEEDREBOOT) == DI_NEEDREBOOT) )
        		return true;
        		
        	return false;
        }

        public static uint ScanForHardwareChanges()
        {
	        try
	        {
		       	uint devRes;
		        uint devRoot = 0;

                    devRes = NativeMethods.CM_Locate_DevNode(ref devRoot, null, NativeMethods.CM_LOCATE_DEVNODE_NORMAL);

                    if (devRes != NativeMethods.CR_SUCCESS)
                        return devRes;

                    devRes = NativeMethods.CM_Reenumerate_DevNode(devRoot, 0);

                    if (devRes != NativeMethods.CR_SUCCESS)
                        return devRes;

                    return NativeMethods.CR_SUCCESS;
                }
                catch (Exception)
                {
                    // Any exception is reported as 1, which Program then uses as the exit code.
                    return 1;
                }
        }
    }
}
