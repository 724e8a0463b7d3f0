/*
 * Drives a firmware upgrade of a USB device through the native DFU libraries and exposes its
 * progress as view-model properties and events. A 300 ms dispatcher timer paces the work: each
 * tick first advances the AppState machine (enter DFU mode, wait for the device, wait for slaves,
 * begin, wait for app, wait for uninstall), then, while OperationCode is nonzero, polls the
 * running native operation into the shared Context. An upgrade chains erase, download and
 * verify-upload operations, then either returns the device to its application or hands the next
 * master or slave step to the batch manager. Device discovery reads name, DFU revision and
 * firmware version either from a memory block over DFU or from the connected USB application, and
 * CheckValidUpgradeFile compares them with the opened file. The Execute methods mostly just set
 * state, so most work happens on later ticks rather than inside the call.
 */
using System;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Linq.Expressions;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Threading;
using Cinch;
using Microsoft.Win32;
using Telrero.USBLib;

namespace Telrero.DFULib
{
    #region UpgradeDevice

    public partial class UpgradeDevice: ViewModelBase
    {
        /// <summary>
        /// Passed to the native operation functions, which read and write it as their context
        /// structure, so the Pack = 1 sequential layout, field order and field sizes must stay
        /// exactly as declared; adding, reordering or resizing a field shifts every later offset.
        /// The same object serves as launch input (device path, GUIDs, Operation, hImage) and,
        /// through STDFUPRT_GetOperationStatus, as output (Percent, ErrorCode, positions).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]                                                       
        public class DFUThreadContext                                                                      // Contains data to exchange with the upload and download threads
        {
            public Guid DfuGUID;                                                                             // the STM DFU interface GUID
            public Guid AppGUID;                                                                             // The C2D interface GUID
            /// <summary>
            /// Holds one of the OPERATION_ constants; OnTimerTick and HandleError switch on it to
            /// pick the status text and the next step.
            /// </summary>
            public System.Int32 Operation;                                                                   // Type of operation to be processed
            public uint bDontSendFFTransfersForUpgrade;                                                 // For downloads only in CDC and DFU 1.2 upgrade modes. This flag may be used on the LaunchOperation function
            /// <summary>
            /// Filled from file.Image or file.BufferedImage before a launch; OnTimerTick hands it
            /// back to file.DestroyImage once the operation stops.
            /// </summary>
            public uint hImage;                                                                         // The output BIN Image handle (Destroy using DestroyImage() when not used anymore)
            /// <summary>
            /// ByValTStr with SizeConst 260 embeds a fixed 260-character buffer inside the
            /// structure instead of a pointer, so the device path must fit in it including its
            /// terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDevLink;                                                                  // optional for the name the device
            public uint dwTag;                                                                          // Operation tag, just in case of a device has multiple pending operations on it. This field is just to match operations and processed ones by the user (like in the sample where the Thread is used for both uploads and downloads)
            public byte Percent;                                                                             // Once the operation has been stopped, contains the operation percentage
            public ushort wTransferSize;                                                                     // Contain the wTransferSize read from DFU Associated Descriptor
            public DFUSTATUS LastDFUStatus;                                                              // The last known device DFU status
            public System.Int32 CurrentRequest;                                                                // Internal member, do not use
            public uint CurrentNBlock;                                                                  // Report the position in device memory
            public uint CurrentLength;                                                                  // Report the Progess in bytes transfer
            public uint CurrentAddress;                                                                 // Report the position in device memory in bytes
            public uint CurrentImageElement;                                                            // The last current uploaded/downloaded memory segment
            public uint ErrorCode;                                                                      // The last error code (returned by the STM DFU WDM driver)
            public uint hDevice;                                                                        // Internal member, do not use
        }

        #region STM
        /// <summary>
        /// Builds the memory mapping of the device at szDevLink and writes a native MAPPING pointer
        /// and the alternate count through the two out pointers; callers compare the result with
        /// STDFUPRT_NOERROR.
        /// </summary>
        [DllImport("STDFUPRT.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe System.UInt32 STDFUPRT_CreateMappingFromDevice([MarshalAs(UnmanagedType.LPStr)] System.String szDevLink, MAPPING** ppMapping, uint* pNbAlternates);
        [DllImport("STDFUPRT.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUPRT_DestroyMapping(MAPPING** ppMapping);
        /// <summary>
        /// Starts a native operation described by the context and writes its operation code through
        /// pOperation; every caller passes a pointer pinned to the OperationCode field, so the next
        /// timer tick sees the new code and starts polling it.
        /// </summary>
        [DllImport("STDFUPRT.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUPRT_LaunchOperation([MarshalAs(UnmanagedType.LPStruct)] DFUThreadContext pContext, uint* pOperation);
        /// <summary>
        /// [Out] makes the marshaler copy the native result back into the managed object, which is
        /// how OnTimerTick reads Percent, Operation and ErrorCode after each call.
        /// </summary>
        [DllImport("STDFUPRT.dll", CharSet = CharSet.Ansi)]
        public static extern System.UInt32 STDFUPRT_GetOperationStatus(uint OperationCode, [MarshalAs(UnmanagedType.LPStruct)][Out]DFUThreadContext pContext);
        /// <summary>
        /// OnTimerTick calls this both when an error is reported and when Percent reaches 100,
        /// before it clears or replaces OperationCode.
        /// </summary>
        [DllImport("STDFUPRT.dll", CharSet = CharSet.Ansi)]
        public static extern uint STDFUPRT_StopOperation(uint OperationCode, [MarshalAs(UnmanagedType.LPStruct)] DFUThreadContext pLastContext);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_OpenExistingDFUFile([MarshalAs(UnmanagedType.LPStr)] System.String pPathFile, uint* phFile, ushort* pVid, ushort* pPid, ushort* pBcd, byte* pNbImages);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern uint STDFUFILES_CloseDFUFile(uint hFile);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_ReadImageFromDFUFile(uint hFile, System.Int32 Rank, uint* pImage);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_CreateImage(uint* pHandle, byte nAlternate);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_DestroyImageElement(uint Handle, ushort dwRank);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_DestroyImage(uint pHandle);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_GetImageAlternate(uint Handle, byte* pAlternate);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_GetImageNbElement(uint Handle, uint* pNbElements);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_GetImageName(uint Handle, System.Char* Name);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_SetImageName(uint Handle, System.Char* Name);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFUFILES_GetImageVersion(uint Handle, ushort* pVersion);
        [DllImport("STDFUFiles.dll", CharSet = CharSet.Ansi)]
        public static extern uint STDFUFILES_GetImageSize(uint Image);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetDeviceDescriptor(uint* phDle, USB_DEVICE_DESCRIPTOR* pDesc);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetDFUDescriptor(uint* phDevice, uint* pDFUInterfaceNum, uint* pNbOfAlternates, DFU_FUNCTIONAL_DESCRIPTOR* pDesc);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetStringDescriptor(uint* phDle, uint Index, char* szString, uint nStringLength);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetStringDescriptorEx(uint* phDle, uint Index, [MarshalAs(UnmanagedType.LPStr)] string szString, uint nStringLength);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetNbOfConfigurations(uint* phDle, byte* pNbOfConfigs);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetConfigurationDescriptor(uint* phDle, byte nConfigIdx, USB_CONFIGURATION_DESCRIPTOR* pDesc);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetNbOfInterfaces(uint* phDle, byte nConfigIdx, byte* pNbOfInterfaces);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint TDFU_GetNbOfAlternates(uint* phDle, byte nConfigIdx, byte nInterfaceIdx, byte* pNbOfAltSets);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_GetInterfaceDescriptor(uint* phDle, byte nConfigIdx, byte nInterfaceIdx,byte nAltSetIdx, USB_INTERFACE_DESCRIPTOR* pDesc);
        /// <summary>
        /// Writes a device handle into *phDevice; every STDFU_ helper here takes that handle by
        /// pointer, so callers keep it in a local and pass its address, and close it with
        /// STDFU_Close.
        /// </summary>
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Open(System.String szDevicePath, uint* phDevice);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Close(uint* phDevice);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Detach(uint* phDevice, byte DFUInterfaceNumber);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_SelectCurrentConfiguration(uint* phDevice, System.UInt32 nConfigIdx, System.UInt32 nInterfaceIdx, System.UInt32 nAltSetIdx);
        /// <summary>
        /// Sends nBytes from pBuffer as download block nBlock; the helpers in this class send their
        /// command bytes as block 0.
        /// </summary>
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Dnload(uint* phDevice, byte* pBuffer, uint nBytes, ushort nBlock);
        /// <summary>
        /// GetDFUDeviceName reads 64 bytes of block 1 with this call after setting the address
        /// pointer with a block 0 download.
        /// </summary>
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Upload(uint* phDevice, byte* pBuffer, uint nBytes, ushort nBlock);
        /// <summary>
        /// Callers loop on the returned bState until it equals STATE_DFU_IDLE, calling
        /// STDFU_Clrstatus before each new read.
        /// </summary>
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Getstatus(uint* phDevice, DFUSTATUS* DfuStatus);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Clrstatus(uint* phDevice);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Getstate(uint* phDevice, byte* pState);
        [DllImport("STDFU.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe uint STDFU_Abort(uint* phDevice);
        [DllImport("KERNEL32.dll", CharSet = CharSet.Ansi)]
        public static extern unsafe char* lstrcpy(char* str1, char* str2);
        #endregion

        #region UpgradeDeviceConstants

        // STDFUPRT_ definitions
        internal const UInt32 STDFUPRT_NOERROR = 0x12340000;                    
        /// <summary>
        /// Error codes are this offset plus a small step, e.g. STDFUPRT_BADPARAMETER is 0x12350000
        /// + 0x8 = 0x12350008; the success value 0x12340000 sits below that whole range.
        /// </summary>
        internal const UInt32 STDFUPRT_ERROR_OFFSET = 0x12350000;
        internal const UInt32 STDFUPRT_UNABLETOLAUNCHDFUTHREAD = (STDFUPRT_ERROR_OFFSET + 0x1);
        internal const UInt32 STDFUPRT_DFUALREADYRUNNING = (STDFUPRT_ERROR_OFFSET + 0x7);
        internal const UInt32 STDFUPRT_BADPARAMETER = (STDFUPRT_ERROR_OFFSET + 0x8);
        internal const UInt32 STDFUPRT_BADFIRMWARESTATEMACHINE = (STDFUPRT_ERROR_OFFSET + 0x9);
        internal const UInt32 STDFUPRT_UNEXPECTEDERROR = (STDFUPRT_ERROR_OFFSET + 0xA);
        internal const UInt32 STDFUPRT_DFUERROR = (STDFUPRT_ERROR_OFFSET + 0xB);
        internal const UInt32 STDFUPRT_RETRYERROR = (STDFUPRT_ERROR_OFFSET + 0xC);
        /// <summary>
        /// Equal to the offset itself, 0x12350000; OnTimerTick compares ErrorCode with
        /// STDFUPRT_ERROR_OFFSET, so this is the one stop code that makes a finished detach go to
        /// HandleError.
        /// </summary>
        internal const UInt32 STDFUPRT_UNSUPPORTEDFEATURE = STDFUPRT_ERROR_OFFSET;

        // STDFU_ definitions
        public const UInt32 STDFU_ERROR_OFFSET = 0x12340000;
        /// <summary>
        /// Same value as STDFUPRT_NOERROR, which is why the results of STDFU_Open and the other
        /// STDFU_ calls can be tested against STDFUPRT_NOERROR and still match.
        /// </summary>
        public const UInt32 STDFU_NOERROR = STDFU_ERROR_OFFSET;
        public const UInt32 STDFU_MEMORY = (STDFU_ERROR_OFFSET + 0x1);
        public const UInt32 STDFU_BADPARAMETER = (STDFU_ERROR_OFFSET + 0x2);
        public const UInt32 STDFU_NOTIMPLEMENTED = (STDFU_ERROR_OFFSET + 0x3);
        public const UInt32 STDFU_ENUMFINISHED = (STDFU_ERROR_OFFSET + 0x4);
        public const UInt32 STDFU_OPENDRIVERERROR = (STDFU_ERROR_OFFSET + 0x5);
        public const UInt32 STDFU_ERRORDESCRIPTORBUILDING = (STDFU_ERROR_OFFSET + 0x6);
        public const UInt32 STDFU_PIPECREATIONERROR = (STDFU_ERROR_OFFSET + 0x7);
        public const UInt32 STDFU_PIPERESETERROR = (STDFU_ERROR_OFFSET + 0x8);
        public const UInt32 STDFU_PIPEABORTERROR = (STDFU_ERROR_OFFSET + 0x9);
        public const UInt32 STDFU_STRINGDESCRIPTORERROR = (STDFU_ERROR_OFFSET + 0xA);
        public const UInt32 STDFU_DRIVERISCLOSED = (STDFU_ERROR_OFFSET + 0xB);
        public const UInt32 STDFU_VENDOR_RQ_PB = (STDFU_ERROR_OFFSET + 0xC);
        public const UInt32 STDFU_ERRORWHILEREADING = (STDFU_ERROR_OFFSET + 0xD);
        public const UInt32 STDFU_ERRORBEFOREREADING = (STDFU_ERROR_OFFSET + 0xE);
        public const UInt32 STDFU_ERRORWHILEWRITING = (STDFU_ERROR_OFFSET + 0xF);
        public const UInt32 STDFU_ERRORBEFOREWRITING = (STDFU_ERROR_OFFSET + 0x10);
        public const UInt32 STDFU_DEVICERESETERROR = (STDFU_ERROR_OFFSET + 0x11);
        public const UInt32 STDFU_CANTUSEUNPLUGEVENT = (STDFU_ERROR_OFFSET + 0x12);
        public const UInt32 STDFU_INCORRECTBUFFERSIZE = (STDFU_ERROR_OFFSET + 0x13);
        public const UInt32 STDFU_DESCRIPTORNOTFOUND = (STDFU_ERROR_OFFSET + 0x14);
        public const UInt32 STDFU_PIPESARECLOSED = (STDFU_ERROR_OFFSET + 0x15);
        public const UInt32 STDFU_PIPESAREOPEN = (STDFU_ERROR_OFFSET + 0x16);
        public const UInt32 STDFU_TIMEOUTWAITINGFORRESET = (STDFU_ERROR_OFFSET + 0x17);

        // STDFU_RQ_ definitions
        internal const UInt32 STDFU_RQ_GET_DEVICE_DESCRIPTOR = 0x2000000;
        internal const UInt32 STDFU_RQ_GET_DFU_DESCRIPTOR = 0x3000000;
        internal const UInt32 STDFU_RQ_GET_STRING_DESCRIPTOR = 0x4000000;
        internal const UInt32 STDFU_RQ_GET_NB_OF_CONFIGURATIONS = 0x5000000;
        internal const UInt32 STDFU_RQ_GET_CONFIGURATION_DESCRIPTOR = 0x6000000;
        internal const UInt32 STDFU_RQ_GET_NB_OF_INTERFACES = 0x7000000;
        internal const UInt32 STDFU_RQ_GET_NB_OF_ALTERNATES = 0x8000000;
        internal const UInt32 STDFU_RQ_GET_INTERFACE_DESCRIPTOR = 0x9000000;
        internal const UInt32 STDFU_RQ_OPEN = 0xA000000;
        internal const UInt32 STDFU_RQ_CLOSE = 0xB000000;
        internal const UInt32 STDFU_RQ_DETACH = 0xC000000;
        internal const UInt32 STDFU_RQ_DOWNLOAD = 0xD000000;
        internal const UInt32 STDFU_RQ_UPLOAD = 0xE000000;
        internal const UInt32 STDFU_RQ_GET_STATUS = 0xF000000;
        internal const UInt32 STDFU_RQ_CLR_STATUS = 0x10000000;
        internal const UInt32 STDFU_RQ_GET_STATE = 0x11000000;
        internal const UInt32 STDFU_RQ_ABORT = 0x12000000;
        internal const UInt32 STDFU_RQ_SELECT_ALTERNATE = 0x13000000;
        internal const UInt32 STDFU_RQ_AWAITINGPNPUNPLUGEVENT = 0x14000000;
        internal const UInt32 STDFU_RQ_AWAITINGPNPPLUGEVENT = 0x15000000;
        internal const UInt32 STDFU_RQ_IDENTIFYINGDEVICE = 0x16000000;

        // STATE_ VALUES
        internal const UInt32 STATE_IDLE = 0;
        internal const UInt32 STATE_DETACH = 1;
        /// <summary>
        /// The only state value this class compares with: every command helper waits for bState to
        /// reach it before and after a transfer.
        /// </summary>
        internal const UInt32 STATE_DFU_IDLE = 2;
        internal const UInt32 STATE_DFU_DOWNLOAD_SYNC = 3;
        internal const UInt32 STATE_DFU_DOWNLOAD_BUSY = 4;
        internal const UInt32 STATE_DFU_DOWNLOAD_IDLE = 5;
        internal const UInt32 STATE_DFU_MANIFEST_SYNC = 6;
        internal const UInt32 STATE_DFU_MANIFEST = 7;
        internal const UInt32 STATE_DFU_MANIFEST_WAIT_RESET = 8;
        internal const UInt32 STATE_DFU_UPLOAD_IDLE = 9;
        internal const UInt32 STATE_DFU_ERROR = 10;
        internal const UInt32 STATE_DFU_UPLOAD_SYNC = 145;
        internal const UInt32 STATE_DFU_UPLOAD_BUSY = 146;

        // STATUS_ VALUES
        internal const UInt32 STATUS_OK = 0;
        internal const UInt32 STATUS_errTARGET = 1;
        internal const UInt32 STATUS_errFILE = 2;
        internal const UInt32 STATUS_errWRITE = 3;
        internal const UInt32 STATUS_errERASE = 4;
        internal const UInt32 STATUS_errCHECK_ERASE = 5;
        internal const UInt32 STATUS_errPROG = 6;
        internal const UInt32 STATUS_errVERIFY = 7;
        internal const UInt32 STATUS_errADDRESS = 8;
        internal const UInt32 STATUS_errNOTDONE = 9;
        internal const UInt32 STATUS_errFIRMWARE = 10;
        internal const UInt32 STATUS_errVENDOR = 11;
        internal const UInt32 STATUS_errUSBR = 12;
        internal const UInt32 STATUS_errPOR = 13;
        internal const UInt32 STATUS_errUNKNOWN = 14;
        internal const UInt32 STATUS_errSTALLEDPKT = 15;
        /// <summary>
        /// Bit flags that combine by OR, e.g. a value of 3 has both ATTR_DNLOAD_CAPABLE and
        /// ATTR_UPLOAD_CAPABLE set, while 128 is the single high bit ATTR_ST_CAN_ACCELERATE.
        /// </summary>
        internal const UInt32 ATTR_DNLOAD_CAPABLE = 1;
        internal const UInt32 ATTR_UPLOAD_CAPABLE = 2;
        internal const UInt32 ATTR_MANIFESTATION_TOLERANT = 4;
        internal const UInt32 ATTR_WILL_DETACH = 8;
        internal const UInt32 ATTR_ST_CAN_ACCELERATE = 128;

        // STDFUPRT operation modes
        internal const int OPERATION_DETACH    = 0;    
        /// <summary>
        /// Written into DFUThreadContext.Operation before STDFUPRT_LaunchOperation and read back by
        /// the status poll; the values must match those the native library uses, and every switch
        /// in this class routes completion and errors by them.
        /// </summary>
        internal const int OPERATION_RETURN    = 1;    
        internal const int OPERATION_UPLOAD    = 2;    
        internal const int OPERATION_ERASE     = 3;    
        /// <summary>
        /// OnTimerTick and HandleError treat this value as the download phase, and HandleError
        /// reports it as DOWNLOAD.
        /// </summary>
        internal const int OPERATION_UPGRADE   = 4;    
        internal const int OPERATION_VERIFY    = 5;

        // STDFUFile functions sheperator characters.
        public const char SEPARATOR_ADDRESS_ALIASED = '-';  
        public const char SEPARATOR_ADDRESS = '/';          
        public const char SEPARATOR_NBSECTORS_SECTORSIZE = '*'; 
        public const char SEPARATOR_BLOCKS = ',';

        // USB and DFU Descriptor structures
        public struct DFU_FUNCTIONAL_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bmAttributes;
            public byte wDetachTimeOut;
            public byte wTransfertSize;
            public byte bcdDFUVersion;
        }

        public struct USB_CONFIGURATION_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte wTotalLength;
            public byte bNumInterfaces;
            public byte bConfigurationValue;
            public byte iConfiguration;
            public byte bmAttributes;
            public byte MaxPower;
        }

        /// <summary>
        /// Filled by STDFU_GetDeviceDescriptor in GetDFUDeviceName, which copies idVendor,
        /// idProduct and bcdDevice into Vid, Pid and Bcd.
        /// </summary>
        public struct USB_DEVICE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bcdUSB;
            public byte bDeviceClass;
            public byte bDeviceSubClass;
            public byte bDeviceProtocol;
            public byte bMaxPacketSize0;

            public ushort idVendor;
            public ushort idProduct;

            public ushort bcdDevice;

            public byte iManufacturer;
            public byte iProduct;
            public byte iSerialNumber;
            public byte bNumConfigurations;
        }

        public struct USB_INTERFACE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
        }

        // STDFUFiles functions
        public struct MAPPINGSECTOR
        {
            /// <summary>
            /// One element of the sector array that MAPPING.pSectors points to; it is read in place
            /// from native memory, so fields must keep their declared order and types.
            /// </summary>
            public System.UInt32 dwStartAddress;
            public System.UInt32 dwAliasedAddress;
            public System.UInt32 dwSectorIndex;
            public System.UInt32 dwSectorSize;
            public System.Byte bSectorType;
            public System.Boolean UseForOperation;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MAPPINGSECTOR_M
        {
            public System.UInt32 dwStartAddress;
            public System.UInt32 dwAliasedAddress;
            public System.UInt32 dwSectorIndex;
            public System.UInt32 dwSectorSize;
            public System.Byte bSectorType;
            public System.Boolean UseForOperation;
        }

        /// <summary>
        /// Native-owned mapping returned by STDFUPRT_CreateMappingFromDevice;
        /// CreateMappingFromDevice stores the returned pointer in the file object, and pSectors
        /// points to NbSectors entries.
        /// </summary>
        public struct MAPPING
        {
            public System.Byte nAlternate;          /* alternate setting this mapping is associated to */
            public unsafe System.Byte* Name;        /* name of the mapping, NULL terminated */
            public System.UInt32 NbSectors;         /* the number of sectors in the mapping */
            public unsafe MAPPINGSECTOR* pSectors;  /* the array of MAPPINGSECTOR structures */
        }

        // some values received in responses
        public struct DFUSTATUS
        {
            /// <summary>
            /// The six bytes follow the DFU GETSTATUS reply: bStatus, three bytes this code ignores
            /// where the reply carries its poll timeout, then bState and iString, so bState must
            /// stay at offset 4.
            /// </summary>
            public Byte bStatus;                    /* An indication of the status resulting */
            public Byte dummy1;                     /* from the most recent request */
            public Byte dummy2;
            public Byte dummy3;

            public Byte bState;                     /* An indication of the state that the device*/
            /* is going to enter immediately following */
            /* transmission of this response      */

            public Byte iString;                    /* n index for a status description */
        }

        #endregion

        #region UpgradeDeviceVariables

        ////////////////////////////
        // Private members

        // Message handlers start timer and
        // UpgradeDevice app states.
        internal const int SLAVE_WAIT_TIME = 7;
        /// <summary>
        /// The 10 ms pause exists only in CheckDfuStatus; the status loops in GetDFUDeviceName,
        /// SetDFUMode and SendDFUCmd use the same count without sleeping, so there it limits tries,
        /// not time.
        /// </summary>
        internal const int TIMEOUT_DFU_STATUS_LOOPS_NUM = 50;        // 50 times *10 = 0.5 sec
        /// <summary>
        /// Counted in 300 ms ticks in DFU_WAIT_FOR_APP; the step fails once the counter exceeds
        /// 100, on the 101st tick, about 30 seconds after the deferred step began.
        /// </summary>
        internal const int TIMEOUT_BATCH_UPGRADE_STEP_DELAY = 100;
        internal const int TIMEOUT_ENTER_DFU_LOOPS_NUM = 40;
        internal const int DFU_WAIT_TIME = 120;                      // 120 times *300 = 36 sec

        /// <summary>
        /// Ticks spent in DFU_WAIT_FOR_UNINSTALL before UninstallDevices is forced; at 300 ms per
        /// tick that is about 9 seconds.
        /// </summary>
        internal const int UNINSTALL_WAIT_TIME = 30;

        /// <summary>
        /// Sent as the second byte of the master CMD_SETDFUMODE block in SetDFUMode.
        /// </summary>
        internal const int SLAVES_NUM_MAX = 16;

        /// <summary>
        /// AppState values; only OnTimerTick acts on them, one step per tick. The setters of
        /// DefferedUninstall and DefferedBatchUpgradeStep also write AppState, so assigning those
        /// properties can replace a pending state.
        /// </summary>
        internal const int DFU_START = 0;                   // Start state
        internal const int DFU_ENTER_DFUMODE = 1;           // Enter DFU Mode state
        internal const int DFU_WAIT_FOR_DEVICE = 2;         // Wait for device to enter DFU Mode state
        internal const int DFU_DEVICE_FOUND = 3;            // EnterDFU Mode success. Call WM_DeviceChanged Messages
        internal const int DFU_WAIT_FOR_SLAVES = 4;         // Wait for slaves time
        internal const int DFU_BEGIN = 5;                   // Ready to start upgrade process state
        internal const int DFU_WAIT_FOR_USER = 6;           // Wait for user message timer
        internal const int DFU_WAIT_FOR_APP = 7;            // UpgradeDevice to enter App Mode state
        internal const int DFU_WAIT_FOR_UNINSTALL = 8;      // Wait for device to uninstall

        // DfuFindDeviceFromGUID Create_All... parameter values
        private const uint STVendorID = 0x0483; // "0483"
        private const uint NYVendorID = 0x2453; // "2453"
        private const uint VENDOR_USAGE_PAGE = 0xFF00;
        private const uint USAGE_DETACH = 0x55;
        private const uint USB_SYS_DFU_RESET = 0x44;
        private const uint ST_PAGE = 0x8C;

        /// <summary>
        /// First byte of the blocks that GetDFUDeviceName, SetDFUMode and SendDFUCmd send with
        /// STDFU_Dnload; the values go to the device exactly as written.
        /// </summary>
        internal const int CMD_GETCOMMANDS = 0;
        internal const int CMD_SETADDRESSPOINTER = 0x21;
        internal const int CMD_SAVEDFUPRODUCTNAME = 0x31;
        internal const int CMD_ERASEDFUPRODUCTNAME = 0x32;
        internal const int CMD_SETDFUMODE = 0x33;
        internal const int CMD_FINALIZEDFUUPGRADE = 0x34;
        internal const int CMD_RESETDFUDEVICE = 0x35;
        internal const int CMD_SELECTSLAVE = 0x36;
        internal const int CMD_SETSLAVESNUM = 0x37;
        internal const int CMD_ERASE = 0x41;

        internal const int INVALID_HANDLE_VALUE = (-1);

        /// <summary>
        /// Current step of the timer state machine, one of the DFU_ constants; starts at 0, which
        /// is DFU_START.
        /// </summary>
        private int AppState;
        /// <summary>
        /// Set by the Execute upgrade commands and cleared by the DFU_DEVICE_FOUND and DFU_BEGIN
        /// ticks and by the error handlers; FindDevice, Refresh and OnUpgradeDeviceChanged move to
        /// DFU_DEVICE_FOUND only while it is set.
        /// </summary>
        private bool Upgrading;
        /// <summary>
        /// Code of the running native operation, written by STDFUPRT_LaunchOperation through a
        /// pinned pointer; zero means none, and OnTimerTick polls only while it is nonzero.
        /// </summary>
        private uint OperationCode;
        private DispatcherTimer timer;
        private UpgradeStatus upgradeStatus;
        private byte progressPercent;
        private bool defferedUninstall;
        private bool defferedConnection;
        private bool defferedBatchUpgradeStep;
        /// <summary>
        /// Ticks counted in DFU_WAIT_FOR_APP; reset to 0 on every DefferedBatchUpgradeStep
        /// assignment.
        /// </summary>
        private int defferedBatchUpgradeTimeDelay;
        private bool upgradeAborted;
        /// <summary>
        /// Tick counter shared by DFU_WAIT_FOR_DEVICE, DFU_WAIT_FOR_SLAVES and
        /// DFU_WAIT_FOR_UNINSTALL; each entry into those states resets it, which the
        /// DFU_ENTER_DFUMODE and DFU_DEVICE_FOUND ticks and the DefferedUninstall setter do.
        /// </summary>
        private int waitCounter;

        DeviceManagementDfu deviceManagement;
        BatchUpgradeMgr batchUpgradeMgr;
        private string statusString = "Idle";
        /// <summary>
        /// Current upgrade file; ExecuteBatchUpgradeStep and ExecuteOpenFileCommand replace it with
        /// the batch manager's master or slave file, so every file-backed property follows
        /// whichever file is current.
        /// </summary>
        private UpgradeFile file = new UpgradeFile();
        private SafeFileHandle hidHandle = null;
        /// <summary>
        /// Shared with the native library through STDFUPRT_GetOperationStatus on every tick; after
        /// an erase completes, this same object is relaunched as the download.
        /// </summary>
        private DFUThreadContext Context = new DFUThreadContext();
        /// <summary>
        /// Decides the detach report bytes in FeatureReportOutHidDetach, whether LaunchUpgrade
        /// sends CMD_SELECTSLAVE, the slave id in the SetDFUMode block and which batch file
        /// ExecuteBatchUpgradeStep loads.
        /// </summary>
        private int zenrolioSlaveId = -1;       // -1 master, 0, 1, 2, etc slaves 
        private DeviceMode deviceMode;
        private string deviceName = "";
        private string deviceModeString = "";
        private string versionNumberAppString = "";
        private string versionNumberDfuString = "";

        // Set to true to write a progress log where the application and device files are stored
        private bool logUpgradeProgress = true;

        // members holding the version numbers of the firmware
        private uint versionNumberApp = 0;                                          // Valid stored firmware version
        public String DevicePathDfu = "";                                           // device path in dfu mode
        private uint versionNumberDfu = 0;                                          // Version of the Dfu firmware
        private uint versionNumberFlash = 0;                                        // version stored in flash memory (old)

        public Guid GuidDfu;                                                        // the STM DFU interface GUID
        public Guid GuidHid;                                                        // the HID GUID value
        public Guid GuidApp;                                                        // The C2D interface GUID
        public ushort Vid;                                                          // Upgrade Vendor Id
        public ushort Pid;                                                          // Upgrade Product Byte
        public ushort Bcd;                                                          // Upgrade BCD
        /// <summary>
        /// Both flags are set from the version digits in GetDFUDeviceName: a computed DFU version
        /// of exactly 200 sets dfuRev20, 210 or more sets dfuRev21; ResetDfuRev21DeviceInfo clears
        /// both.
        /// </summary>
        private bool dfuRev20 = false;                                              // True if current dfu device reports DFU Rev2.00
        private bool dfuRev21 = false;                                              // True if current dfu device reports DFU Rev2.10
        private bool dfuRev21UpgradeMasterDone = false;                             // True if device is DFUREv2.1 and start upgrade phase is done for current master device.

        /// <summary>
        /// When true, FindDeviceDfu reads device info through GetDFUDeviceInfo with 10 s and 15 s
        /// timeouts; while false it calls GetDFUDeviceName directly on the calling thread.
        /// </summary>
        private bool useAsyncMethods = false;
        /// <summary>
        /// Set by LaunchUpgrade and cleared by any UpgradeAborted assignment or a finished
        /// download; while set, FindDeviceDfu does not open the device to read its name.
        /// </summary>
        private bool operationPending = false;
        /// <summary>
        /// Set by FindDeviceUsbClass when a matching USB class device is listed; the
        /// DefferedUninstall setter clears it.
        /// </summary>
        private bool usbDeviceFound = false;

        /// <summary>
        /// Kept as a field so GetDFUDeviceName can pin it with fixed and pass its address to
        /// STDFU_GetDeviceDescriptor.
        /// </summary>
        USB_DEVICE_DESCRIPTOR usbDevDescr = new USB_DEVICE_DESCRIPTOR { };
     
        /// <summary>
        /// Registration handles filled by RegisterForDeviceNotifications each time WindowHandle is
        /// assigned.
        /// </summary>
        IntPtr deviceNotificationHandleHid = IntPtr.Zero;
        IntPtr deviceNotificationHandleDfu = IntPtr.Zero;
        IntPtr deviceNotificationHandleUsb = IntPtr.Zero;
        IntPtr windowHandle = IntPtr.Zero;
        private Hid _hid = new Hid();

        /// <summary>
        /// Slave bookkeeping; DeviceName, HaveSlaves, Rev21, SlavesNum and SlaveList are read and
        /// written through it.
        /// </summary>
        private DfuDeviceSlaves dfuSlaves = new DfuDeviceSlaves();

        /// <summary>
        /// Device interface class used both to register notifications in WindowHandle and to list
        /// devices in FindDeviceUsbClass.
        /// </summary>
        private static Guid GuidUsbClass = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        #endregion

        #region UpgradeDeviceEventHandlers

        /// <summary>
        /// UpgradeStatusChanged fires on every StatusString assignment; DeviceStatusChanged fires
        /// after discovery, errors and several progress steps.
        /// </summary>
        public event EventHandler<UpgradeStatusChangedEventArgs> UpgradeStatusChanged;
        public event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;
        public event EventHandler<ButtonsStatusChangedEventArgs> ButtonsStatusChanged;
        // Timer is used by the message handler to call some async fucntions since they need to
        // be called from a window thread.
        void InitTimer()
        {
            // Status starts as Idle, so Busy is false until an operation begins.
            this.UpgradeStatus = UpgradeStatus.Idle;

            // A DispatcherTimer raises Tick on the dispatcher thread that created it, so
            // OnTimerTick and everything it calls, including the Thread.Sleep calls in Enterdfu
            // and EnterApp, run on that thread; every tick count in this class is a multiple of
            // 300 ms.
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };

          
            timer.Tick += OnTimerTick;
            // Started at construction, so the state machine runs for the object's whole life; a
            // tick in DFU_START with OperationCode 0 does nothing.
            timer.Start();
        }
        #endregion


        // UpgradeDevice class constructor
        public UpgradeDevice(DeviceManagementDfu _deviceManagement)
        {
            deviceManagement = _deviceManagement;
            batchUpgradeMgr = new BatchUpgradeMgr(this);

            GuidDfu = new Guid("{3FE809AB-FB91-4CB5-A643-69670D52366E}");        // GUID_DEVINTERFACE_STDFU
            // GuidHid is filled by the HID library call; GuidApp is not assigned in this
            // constructor.
            Hid.HidD_GetHidGuid(ref GuidHid);                                    // The HID GUIS

            InitTimer();
        }

        public IntPtr WindowHandle
        {
            get { return windowHandle; }
            // Each assignment registers the DFU, HID and USB class interfaces again against the
            // new window, storing the handles in the three notification fields.
            set
            {
                windowHandle = value;
                deviceManagement.RegisterForDeviceNotifications(windowHandle, GuidDfu, ref deviceNotificationHandleDfu);   // Register for Change Notification
                deviceManagement.RegisterForDeviceNotifications(windowHandle, GuidHid, ref deviceNotificationHandleHid);   // Register for Change Notification
                deviceManagement.RegisterForDeviceNotifications(windowHandle, GuidUsbClass, ref deviceNotificationHandleUsb);   // Register for Change Notification
            }
        }

        public String StatusString
        {
            get { return statusString; }
            // Raises UpgradeStatusChanged on every assignment, even when the text is unchanged;
            // HandleError assigns it several times, so subscribers first see the bare error prefix
            // and then the full text.
            set
            {
                statusString = value;
                if (UpgradeStatusChanged != null)
                {
                    UpgradeStatusChanged(this, new UpgradeStatusChangedEventArgs(this));
                }
            }
        }


        public String BatchStatusString
        {
            get { return this.BatchUpgradeMgr.StatusString; }
            set
            {
            }
        }

        public SafeFileHandle HidHandle
        {
            get { return hidHandle; }
            set { hidHandle = value; }
        }

        public String DeviceName
        {
            get { return deviceName; }
            // Copies the name to dfuSlaves and raises PropertyChanged with the cached args below.
            set
            {
                deviceName = value;
                dfuSlaves.DeviceName = deviceName;
                base.NotifyPropertyChanged(deviceNameChangeArgs);
            }
        }

        /// <summary>
        /// Built once from the lambda, so each DeviceName change reuses the same args object.
        /// </summary>
        private static PropertyChangedEventArgs deviceNameChangeArgs =
            ObservableHelper.CreateArgs<UpgradeDevice>(x => x.DeviceName);

        public UpgradeFile File
        {
            get { return file; }
            set
            {
                file = value;
            }
        }

        /// <summary>
        /// Writes to whichever file object is current, which after ExecuteBatchUpgradeStep or a
        /// batch open belongs to the batch manager.
        /// </summary>
        public String FileName
        {
            get { return file.FileName; }
            set
            {
                file.FileName = value;   
            }
        }

        /// <summary>
        /// This and the other pass-through properties with empty setters ignore assignments; their
        /// values come only from the file, the slave bookkeeping or the batch manager.
        /// </summary>
        public String TargetName
        {
            get { return file.TargetName; }
            set
            {
            }
        }

        public FileStatus FileStatus
        {
            get { return file.Status; }
            set
            {
            }
        }

        public String FileStatusString
        {
            get { return file.FileStatusString; }
            set { file.FileStatusString = value; }
        }

        public uint FileVersion
        {
            get { return file.VersionNumber; }
            set
            {
                file.VersionNumber = value;
            }
        }

        public String FileVersionString
        {
            get { return file.VersionNumberString; }
            set
            {
                file.VersionNumberString = value;
            }
        }

        public int BatchMasterFileVersion
        {
            get { return BatchUpgradeMgr.MasterFileVersion; }
            set
            {
            }
        }

        public int BatchSlaveFileVersion
        {
            get { return BatchUpgradeMgr.SlaveFileVersion; }
            set
            {
            }
        }

        public UpgradeStatus UpgradeStatus
        {
            get { return upgradeStatus; }
            set { upgradeStatus = value; }
        }

        public byte ProgressPercent
        {
            get { return progressPercent; }
            set { progressPercent = value; }
        }

        public byte BatchProgressPercent
        {
            get { return this.BatchUpgradeMgr.ProgressPercent; }
            set
            {
            }
        }

        /// <summary>
        /// True for any status other than Idle, including the Detach, Erase, Download, Upload and
        /// Verify states set during a run.
        /// </summary>
        public bool Busy
        {
            get { return this.UpgradeStatus != UpgradeStatus.Idle; }
        }

        public bool DefferedUninstall
        {
            get { return defferedUninstall; }
            // True moves to DFU_WAIT_FOR_UNINSTALL and false back to DFU_START whatever the prior
            // state, and both reset waitCounter and usbDeviceFound; clearing it therefore also
            // cancels any other pending AppState.
            set
            {
                defferedUninstall = value;
                if (value)
                {
                    AppState = DFU_WAIT_FOR_UNINSTALL;
                }
                else
                {
                    AppState = DFU_START;
                }
                waitCounter = 0;
                usbDeviceFound = false;
            }
        }

        public bool DefferedConnection
        {
            // Recomputed from Upgrading && BatchEnabled on every read, so a value given to the
            // setter only lasts until the next get.
            get
            {
                defferedConnection = Upgrading && BatchEnabled;
                return defferedConnection;
            }
            set { defferedConnection = value; }
        }

        public bool DefferedBatchUpgradeStep
        {
            get { return defferedBatchUpgradeStep; }
            // True starts DFU_WAIT_FOR_APP with the delay counter at 0; false returns to DFU_START
            // only if the machine is still in DFU_WAIT_FOR_APP, leaving states such as
            // DFU_WAIT_FOR_UNINSTALL alone.
            set
            {
                defferedBatchUpgradeStep = value;
                defferedBatchUpgradeTimeDelay = 0;
                if (value)
                {
                    AppState = DFU_WAIT_FOR_APP;
                    return;
                }
                if (AppState == DFU_WAIT_FOR_APP)
                {
                    AppState = DFU_START;
                }
            }
        }

        public bool UpgradeAborted
        {
            get { return upgradeAborted; }
            // Every assignment, true or false, also clears OperationPending, so starting a run
            // with UpgradeAborted = false lets FindDeviceDfu read device names again.
            set
            {
                upgradeAborted = value;
                OperationPending = false;
            }
        }

        /// <summary>
        /// Relies on the FileStatus ordering: every status at or above Correct counts as a usable
        /// file.
        /// </summary>
        public bool CorrectUpgradeFile
        {
            get { return file.Status >= FileStatus.Correct; }
            set
            {
            }
        }

        /// <summary>
        /// False only while zenrolioSlaveId is negative, as it is for the master (-1).
        /// </summary>
        public bool CorrectSlaveId
        {
            get { return zenrolioSlaveId >= 0; }
            set
            {
            }
        }

        public bool OperationPending
        {
            get { return operationPending; }
            set { operationPending = value; }
        }

        public String VersionNumberAppString
        {
            get { return versionNumberAppString; }
        }

        public uint VersionNumberApp
        {
            get { return versionNumberApp; }
            // Splits the decimal value into hundreds and remainder, e.g. 312 gives major 3, minor
            // 12 and the string " 03.12" with a leading space. Writing the field directly, as
            // FindDevice and GetHidRevisionNumber do first, skips this formatting until the
            // property is assigned.
            set
            {
                versionNumberApp = value;

                // Calculate major/minor number and format version string
                int nMajor = (int)versionNumberApp / 100;
                int nMinor = (int)versionNumberApp % 100;
                versionNumberAppString = String.Format(" {0:D2}.{1:D2}", nMajor, nMinor);
            }
        }
        public String VersionNumberDfuString
        {
            get { return versionNumberDfuString; }
        }

        public uint VersionNumberDfu
        {
            get { return versionNumberDfu; }
            // Same split as VersionNumberApp, e.g. 200 becomes " 02.00".
            set
            {
                versionNumberDfu = value;

                // Calculate major/minor number and format version string
                int nMajor = (int)versionNumberDfu / 100;
                int nMinor = (int)versionNumberDfu % 100;
                versionNumberDfuString = String.Format(" {0:D2}.{1:D2}", nMajor, nMinor);
            }
        }

        public DeviceMode DeviceMode
        {
            get { return deviceMode; }
            // Keeps DeviceModeString in step with the mode; NotFound and any mode not listed give
            // "No Device".
            set
            {
                deviceMode = value;    
                if (deviceMode == DeviceMode.Normal)
                {
                    deviceModeString = "Normal";
                }
                else if (deviceMode == DeviceMode.Dfu)
                {
                    deviceModeString = "Upgrade";
                }
                else if (deviceMode == DeviceMode.Unnamed_Dfu)
                {
                    deviceModeString = "Upgrade - Unnamed Dfu Device";
                }
                else if (deviceMode == DeviceMode.Unnamed_Old_Dfu)
                {
                    deviceModeString = "Upgrade - Unnamed Old Dfu Device";
                }
                else
                {
                    deviceModeString = "No Device";
                }
            }
        }

        public String DeviceModeString
        {
            get { return deviceModeString; }
            set { deviceModeString = value; }
        }


 
        public bool DfuMode
        {
            // Counts only named and unnamed DFU devices; Unnamed_Old_Dfu is excluded here.
            get { return (deviceMode == DeviceMode.Dfu) || (deviceMode == DeviceMode.Unnamed_Dfu); }
            set
            {
            }
        }

        public bool NormalMode
        {
            get { return (deviceMode == DeviceMode.Normal); }
            set
            {
            }
        }

        public bool DfuRev20
        {
            get { return dfuRev20; }
            set { dfuRev20 = value; }
        }

        public bool DfuRev21
        {
            get { return dfuRev21; }
            set { dfuRev21 = value; }
        }

        /// <summary>
        /// Stored in the batch manager; CanFinishBatchUpgrade reads it and FinishBatchUpgrade turns
        /// it off.
        /// </summary>
        public bool DfuRev21UpgradeBatchMode
        {
            get { return BatchUpgradeMgr.BatchMode; }
            set
            {
                BatchUpgradeMgr.BatchMode = value;
            }
        }

        public bool DfuHaveSlaves
        {
            get { return dfuSlaves.HaveSlaves; }
            set { dfuSlaves.HaveSlaves = value; }
        }

        public int DfuConfigSlavesNum
        {
            get { return dfuSlaves.ConfigSlavesNum; }
            set
            {
            }
        }

        public int SlaveId
        {
            get { return zenrolioSlaveId; }
            set 
            { 
                zenrolioSlaveId = value; 
            }
        }

        public bool SlaveFile
        {
            get { return file.Slave; }
            set
            {
            }
        }

        public int SlavesNum
        {
            get { return dfuSlaves.SlavesNum; }
            set
            {
            }
        }

        public List<Int32> SlaveList
        {
            get { return dfuSlaves.SlaveList; }
            set
            {
            }
        }

        public BatchUpgradeMgr BatchUpgradeMgr
        {
            get { return batchUpgradeMgr; }
            set
            {
            }
        }

        public bool BatchEnabled
        {
            get { return batchUpgradeMgr.Enabled; }
            set
            {
            }
        }

        public List<UpgradeItem> BatchUpgradeDevices
        {
            get { return batchUpgradeMgr.UpgradeItems; }
            set { batchUpgradeMgr.UpgradeItems = value; }
        }


        public BatchUpgradeStatus BatchStatus
        {
            get { return batchUpgradeMgr.Status; }
            set
            {
            }
        }

        public bool IsFinishUpgradeVisible()
        {
            return false;
        }

        /// <summary>
        /// True only with batch mode on and no operation running.
        /// </summary>
        public bool CanFinishBatchUpgrade()
        {
            return (DfuRev21UpgradeBatchMode) &&
                   (this.UpgradeStatus == UpgradeStatus.Idle);
        }

        public void FinishBatchUpgrade()
        {
            // Order matters: DefferedUninstall = true sets DFU_WAIT_FOR_UNINSTALL, the later
            // DefferedBatchUpgradeStep = false keeps that state because it only resets
            // DFU_WAIT_FOR_APP, and EnterApp then launches the return while the uninstall wait
            // runs on the following ticks.
            if (dfuRev21UpgradeMasterDone)
            {
                DefferedUninstall = true;
            }
            DfuRev21UpgradeBatchMode = false;
            DefferedBatchUpgradeStep = false;
            EnterApp();
        }

        public void CheckNextBatchUpgradeStep()
        {
            // FindDevice calls this whenever the USB application is connected, so a step deferred
            // by BatchUpgradePhase continues only once the device is back in normal mode; clearing
            // the flag first returns AppState from DFU_WAIT_FOR_APP to DFU_START, which stops the
            // timeout in OnTimerTick.
            if (DefferedBatchUpgradeStep)
            {
                DefferedBatchUpgradeStep = false;
                batchUpgradeMgr.TryNext();
            }
        }

        public void EnterBatchUpgrade(bool val=true)
        {
            DfuRev21UpgradeBatchMode = val;
        }

        // Used to enter app mode after successful upgrade
        private unsafe void EnterApp()
        {
            // Uses a fresh context rather than the shared Context; the status poll learns of the
            // return only through the OperationCode written at launch.
            DFUThreadContext pContext = new DFUThreadContext();

            pContext.szDevLink = DevicePathDfu;
            pContext.DfuGUID = GuidDfu;
            pContext.AppGUID = GuidApp;
            pContext.Operation = OPERATION_RETURN;       // Operation under way
            pContext.bDontSendFFTransfersForUpgrade = 0; //BOOL

            HandleTxtSuccess("Entering USB Mode");

            // A plain master upgrade, outside batch mode, schedules the uninstall wait here, so
            // the DFU_WAIT_FOR_UNINSTALL ticks run while the return operation is polled.
            if (!BatchEnabled && zenrolioSlaveId == -1)
            {
                DefferedUninstall = true;
            }

            // The return needs a mapping, so one is read from the device when the file has none.
            if (file.PMapping == null)
            {
                CreateMappingFromDevice();
            }

            // On failure HandleError reports the step as RETURN, because Operation is already set.
            if (!file.PrepareImageForReturn(OPERATION_RETURN, DevicePathDfu))
            {
                HandleError(pContext);
                return;
            }

            pContext.hImage = file.Image;

            // Blocks the calling thread, which is the timer's dispatcher thread when reached from
            // OnTimerTick, for 3 seconds before the launch.
            System.Threading.Thread.Sleep(3000);

            try
            {
                // enter App
                uint status;
                // fixed pins OperationCode so the native call can write the new code into the
                // field; a nonzero code makes the next tick poll the return's progress.
                fixed (uint* pOperation = &OperationCode)
                {
                    status = STDFUPRT_LaunchOperation(pContext, pOperation);
                    if (status != STDFUPRT_NOERROR)
                    {
                        pContext.ErrorCode = status;
                        HandleError(pContext);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceManagementDfu.LogError("LaunchVerify - Exception " + e.ToString());
            }
        }

        // Used to launch the verify after a successful download sequence
        private unsafe void LaunchVerify()
        {
            // Runs after a completed download; the verify is an upload of device memory into a new
            // image, which OnTimerTick checks with file.VerifyImages once the upload reaches 100
            // %.
            DFUThreadContext pContext = new DFUThreadContext();

            pContext.szDevLink = DevicePathDfu;
            pContext.DfuGUID = GuidDfu;
            pContext.AppGUID = GuidApp;
            pContext.Operation = OPERATION_UPLOAD;       // Operation under way
            pContext.bDontSendFFTransfersForUpgrade = 0; //BOOL

            // A preparation failure is reported as UPLOAD, because Operation is already set.
            if (!file.PrepareImageForOperation(OPERATION_UPLOAD))
            {
                HandleError(pContext);
                return;
            }
            pContext.hImage = file.Image;

            LogUpgradeProgress("Start Upload Operation");
            UpgradeStatus = UpgradeStatus.Upload;

            // In batch mode the manager advances its phase before the launch, so it moves on even
            // if the launch then fails.
            if (BatchEnabled)
            {
                batchUpgradeMgr.NextPhase();
            }
            try
            {
                uint status;
                fixed (uint* pOperation = &OperationCode)
                {
                    status = STDFUPRT_LaunchOperation(pContext, pOperation);
                    if (status != STDFUPRT_NOERROR)
                    {
                        pContext.ErrorCode = status;
                        HandleError(pContext);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceManagementDfu.LogError("LaunchVerify - Exception " + e.ToString());
            }
        }

        /* this timer is the heart beat of the viewmodel. The properties of the viewmodel reflect the state of the thread. */
        private unsafe void OnTimerTick(object o, EventArgs e)
        {
            // Each tick does two independent things: one step of the AppState switch, then, if a
            // native operation is running, a status poll that reports progress and chains the next
            // operation. A typical run goes DFU_ENTER_DFUMODE, DFU_WAIT_FOR_DEVICE,
            // DFU_DEVICE_FOUND, DFU_WAIT_FOR_SLAVES, DFU_BEGIN, after which erase, download,
            // upload and return follow in the polling half.
            String statusText = "";

            // Cleared on each tick before STDFUPRT_GetOperationStatus fills the shared Context
            // again.
            Context.szDevLink = "";

            try
            {
                switch (AppState)
                {
                    // Enterdfu either sends the HID detach and sets DFU_WAIT_FOR_DEVICE through
                    // UpdateDevice or launches a native detach; AppState is reset first so a path
                    // that sets no new state ends in DFU_START, and waitCounter is zeroed
                    // afterwards so the device wait counts from 0.
                    case DFU_ENTER_DFUMODE:
                        AppState = DFU_START;
                        Enterdfu();
                        waitCounter = 0;
                        break;
                    // FindDevice itself switches AppState to DFU_DEVICE_FOUND when it sees a
                    // DFU-mode device during a run; otherwise the counter runs up to DFU_WAIT_TIME
                    // before the failure is reported.
                    case DFU_WAIT_FOR_DEVICE:
                        if (!FindDevice() || !DfuMode)
                        {
                            if (waitCounter >= DFU_WAIT_TIME)
                            {
                                AppState = DFU_START;
                                HandleTxtError("Failed to enter DFU Mode!");
                            }
                            waitCounter++;
                        }
                        break;
                    // Clearing Upgrading here keeps FindDevice and Refresh from re-entering
                    // DFU_DEVICE_FOUND while the slaves settle.
                    case DFU_DEVICE_FOUND:
                        Upgrading = false;                                      // Disable Upgrademode to be safe
                        AppState = DFU_WAIT_FOR_SLAVES;
                        waitCounter = 0;
                        HandleTxtSuccess("Waiting for device to become ready");
                        break;
                    // The counter starts at 0, so DFU_BEGIN is set on the eighth tick, when the
                    // counter has reached SLAVE_WAIT_TIME (7), about 2.4 s after DFU_DEVICE_FOUND.
                    case DFU_WAIT_FOR_SLAVES:
                        if (waitCounter >= SLAVE_WAIT_TIME)
                        {
                            AppState = DFU_BEGIN;
                        }
                        waitCounter++;
                        break;
                    // AppState returns to DFU_START before LaunchUpgrade, so a failed launch is
                    // not repeated on the next tick; further progress comes from the polling half.
                    case DFU_BEGIN:
                        Upgrading = false;                                  // Disable Upgrademode to be safe
                        AppState = DFU_START;
                        HandleTxtSuccess("Device ready for upgrade");
                        LaunchUpgrade();
                        break;
                    case DFU_WAIT_FOR_USER:
                        break;
                    // The counter starts at 0 when DefferedBatchUpgradeStep is set; from the fifth
                    // tick the reboot message shows, and after 101 ticks HandleBatchUpgradeDelay
                    // fails the batch. A device returning in normal mode ends this state sooner
                    // through CheckNextBatchUpgradeStep.
                    case DFU_WAIT_FOR_APP:
                        defferedBatchUpgradeTimeDelay++;
                        if (defferedBatchUpgradeTimeDelay > TIMEOUT_BATCH_UPGRADE_STEP_DELAY)
                        {
                            HandleBatchUpgradeDelay();
                        }
                        if (defferedBatchUpgradeTimeDelay > 4)
                        {
                            HandleTxtSuccess("Rebooting Device - Wait...");
                        }
                        break;
                    // An uninstall is tried when waitCounter is a nonzero multiple of 5, and a
                    // success clears DefferedUninstall, which resets AppState and the counter.
                    // Without success: the counter rises by one each tick, tries happen at 5, 10,
                    // 15, 20 and 25, and on reaching 30 UninstallDevices is called without the
                    // check.
                    case DFU_WAIT_FOR_UNINSTALL:
                        if (waitCounter >0 && waitCounter % 5 == 0)             // Try uninstall every 5 times
                        {
                            if (!TryToUninstallDevice())
                            {
                                waitCounter++;
                            }
                        }
                        else 
                        {
                            waitCounter++;
                        }

                        if (waitCounter >= UNINSTALL_WAIT_TIME)
                        {
                            UninstallDevices();
                            LogUpgradeProgress("Device Uninstall Command Done On Timeout");
                        }
                        break;
                    case DFU_START:
                    default:
                        break;
                }

                // Do the upgrade
                if (OperationCode > 0)
                {
                    // Fills the shared Context with Operation, Percent, ErrorCode and hImage of
                    // the running operation; everything below reads these values, not those given
                    // at launch.
                    STDFUPRT_GetOperationStatus(OperationCode, Context);
                    if (Context.ErrorCode != STDFUPRT_NOERROR)                 // No more state it has stopped...
                    {
                        // Images are released on stop: after a download only the buffered handle
                        // is forgotten, after an upload the buffered image is destroyed, and in
                        // each case the operation's own image is destroyed before OperationCode
                        // returns to 0.
                        STDFUPRT_StopOperation(OperationCode, Context);

                        if (Context.Operation == OPERATION_UPGRADE)
                        {
                            file.BufferedImage = 0;                            // should be already destroyed, not after upload operation though 
                        }
                        if (Context.Operation == OPERATION_UPLOAD)
                        {
                            file.DestroyBufferedImage();                            // Destroy the buffered image not needed anymore
                        }
                        file.DestroyImage(Context.hImage);
                        OperationCode = 0;
                        OperationPending = false;
                        // ErrorCode equal to STDFUPRT_ERROR_OFFSET is reported for every
                        // operation; any other code is reported unless the operation was a detach,
                        // which ends without a report.
                        if (Context.ErrorCode == STDFUPRT_ERROR_OFFSET)
                        {
                            HandleError(Context);
                        }
                        else
                        {
                            if (Context.Operation == OPERATION_DETACH)          // Detach not supported
                            {
                                OperationCode = 0;
                            }
                            else
                            {
                                HandleError(Context);
                            }
                        }

                        // Status returns to Idle after any stopped operation, reported or not.
                        this.UpgradeStatus = UpgradeStatus.Idle;
                    }
                    else
                    {
                        // Progress branch: each operation maps to its own text and Percent is
                        // copied to ProgressPercent; only upload progress raises
                        // DeviceStatusChanged.
                        switch (Context.Operation)
                        {
                            case OPERATION_UPLOAD:
                                statusText = String.Format("Upgrading - Uploading {0:D3} %...", Context.Percent);
                                this.StatusString = statusText;
                                this.ProgressPercent = Context.Percent;
                                if (DeviceStatusChanged != null)
                                {
                                    DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
                                }
                                break;
                            case OPERATION_UPGRADE:
                                statusText = String.Format("Upgrading - Downloading {0:D3} %...", Context.Percent);
                                this.StatusString = statusText;
                                this.ProgressPercent = Context.Percent;
                                break;
                            case OPERATION_DETACH:
                                statusText = String.Format("Detaching {0:D3} %...", Context.Percent);
                                this.StatusString = statusText;
                                this.ProgressPercent = Context.Percent;
                                break;
                            case OPERATION_RETURN:
                                statusText = String.Format("Leaving DFU mode  {0:D3} %...", Context.Percent);
                                this.StatusString = statusText;
                                this.ProgressPercent = Context.Percent;
                                break;
                            case OPERATION_ERASE:
                                // With either revision flag set the erase text omits the
                                // percentage.
                                if (DfuRev21 || DfuRev20)
                                {
                                    statusText = "Upgrading - Erase Phase - Wait...";
                                }
                                else
                                {
                                    statusText = String.Format("Upgrading - Erase Phase {0:D3} %...", Context.Percent);
                                }
                                this.ProgressPercent = Context.Percent;
                                break;
                            default:
                                break;

                        }

                        // Written after the switch for every case; an operation value outside the
                        // cases leaves statusText empty, so the status line is cleared.
                        this.StatusString = statusText;

                        // Job is done when Upgrading is done or if still in Erase Mode and the page has reached 100 percents
                        if (Context.Percent == 100)
                        {
                            // Erase finished: the same Context is relaunched as a download of
                            // file.BufferedImage, so the chain advances without another AppState
                            // step.
                            if (Context.Operation == OPERATION_ERASE)
                            {
                                STDFUPRT_StopOperation(OperationCode, Context);
                                file.DestroyImage(Context.hImage);

                                LogUpgradeProgress("Start Download Operation");
                                UpgradeStatus = UpgradeStatus.Download;
                                BatchUpgradeMgr.NextPhase();

                                Context.Operation = OPERATION_UPGRADE;
                                Context.hImage = file.BufferedImage;

                                fixed (uint* pOperation = &OperationCode)
                                {
                                    // A launch failure goes to HandleError as DOWNLOAD, because
                                    // Operation has already been changed.
                                    uint status = STDFUPRT_LaunchOperation(Context, pOperation);
                                    if (status != STDFUPRT_NOERROR)
                                    {
                                        Context.ErrorCode = status;
                                        HandleError(Context);
                                    }
                                }
                            }
                            else
                            {
                                // Any other operation at 100 % is stopped and OperationCode
                                // cleared before its follow-up runs, so a follow-up launch can
                                // store its own code.
                                STDFUPRT_StopOperation(OperationCode, Context);
                                OperationCode = 0;
                                // The return to the application is the last operation;
                                // UpgradeAborted decides whether the final text reports success or
                                // abort.
                                if (Context.Operation == OPERATION_RETURN)
                                {
                                    if (UpgradeAborted)
                                    {
                                        HandleTxtSuccess("Upgrade Aborted");
                                    }
                                    else
                                    {
                                        HandleTxtSuccess("Device Successfully Upgraded");
                                    }
                                    this.UpgradeStatus = UpgradeStatus.Idle;
                                    this.ProgressPercent = 0;
                                    if (DeviceStatusChanged != null)
                                    {
                                        DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
                                    }
                                }

                                if (Context.Operation == OPERATION_DETACH)
                                {
                                    HandleTxtSuccess("Successfully detached !");
                                }
                                // Upload finished: the uploaded image is compared with the file.
                                // Rev21 devices and batch runs then go to BatchUpgradePhase, a
                                // plain run returns to the application, and a mismatch aborts
                                // through HandleTxtError.
                                if (Context.Operation == OPERATION_UPLOAD)
                                {
                                    HandleTxtSuccess("Upgrading - Verify Phase - Wait...");

                                    this.ProgressPercent = Context.Percent;
                                    if (DeviceStatusChanged != null)
                                    {
                                        DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
                                    }

                                    this.UpgradeStatus = UpgradeStatus.Verify;
                                    if (file.VerifyImages(Context.hImage))
                                    {
                                        HandleTxtSuccess("Verify successful !");
                                        if (DfuRev21 || BatchEnabled)
                                        { 
                                            BatchUpgradePhase();
                                        }
                                        else
                                        {
                                            EnterApp();
                                        }
                                    }
                                    else
                                    {
                                        HandleTxtError("Verify failed");
                                    }
                                }
                                // Download finished: OperationPending is cleared and LaunchVerify
                                // starts the upload, which replaces OperationCode with the
                                // upload's code.
                                if (Context.Operation == OPERATION_UPGRADE)                       // Download done
                                {
                                    HandleTxtSuccess("Download successful !");
                                    file.BufferedImage = 0;                            // Already destroyed             
                                    OperationPending = false;
                                }
                                if (Context.Operation == OPERATION_UPGRADE)
                                {
                                    LaunchVerify();
                                }
                                // After a detach or return, Refresh moves to DFU_DEVICE_FOUND if
                                // the device already reports a DFU mode during a run.
                                if (Context.Operation == OPERATION_DETACH || Context.Operation == OPERATION_RETURN)  // Enter DFU after detach
                                {
                                    Refresh();
                                }
                                // Destroys the finished operation's image after the follow-ups
                                // above, which work on their own images.
                                file.DestroyImage(Context.hImage);

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a tick ends the run through HandleError, reported by the
                // Operation last stored in Context.
                HandleError(Context);
                DeviceManagementDfu.LogError("OnTimerTick Exception " + this.StatusString + ex.ToString());
            }
        }

        // Waits until the device reports the DFU idle state
        private unsafe bool CheckDfuStatus()
        {
            // Returns true once the device reports dfuIDLE; the loop clears the status and reads
            // it again every 10 ms, giving up after 50 tries, about 0.5 s. A failed open also
            // gives false, and the handle is closed on both loop exits.
            uint hDevice = 0;
            DFUSTATUS dfuStatus = new DFUSTATUS();
            int tries = 0;

            if (STDFU_Open(DevicePathDfu, &hDevice) == STDFUPRT_NOERROR)
            {
                STDFU_Getstatus(&hDevice, &dfuStatus);
                while (dfuStatus.bState != STATE_DFU_IDLE)
                {
                    STDFU_Clrstatus(&hDevice);
                    STDFU_Getstatus(&hDevice, &dfuStatus);
                    System.Threading.Thread.Sleep(10);
                    tries++;
                    if (tries >= TIMEOUT_DFU_STATUS_LOOPS_NUM)
                    {
                        STDFU_Close(&hDevice);
                        return false;
                    }
                }
                STDFU_Close(&hDevice);
                return true;
            }
            return false;
        }

        // Switches the device into DFU mode
        private unsafe void Enterdfu()
        {
            // From normal mode the switch goes through a HID feature report; from a DFU mode it
            // launches the native detach, whose progress OnTimerTick then polls.
            DFUThreadContext pContext = new DFUThreadContext();

            // Without a device nothing happens, and the caller's AppState of DFU_START stays.
            if (DeviceMode == DeviceMode.NotFound)
            {
                return;
            }

            if (DeviceMode == DeviceMode.Normal)
            {
                HandleTxtSuccess("Wait to enter DFU mode !");
                this.UpgradeStatus = UpgradeStatus.Detach;

                // A slave detach in a batch waits 3 s before the report instead of 1 s.
                if (BatchUpgradeMgr.Enabled && zenrolioSlaveId != -1)
                {
                    System.Threading.Thread.Sleep(3000);
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }

                // The report is sent at most twice, 2 s apart; the second result is not checked
                // and the wait for the device starts either way.
                if (!FeatureReportOutHidDetach())
                {
                    System.Threading.Thread.Sleep(2000);
                    FeatureReportOutHidDetach();
                }
                System.Threading.Thread.Sleep(1000);
                // Hands over to DFU_WAIT_FOR_DEVICE, where each tick looks for the device again.
                UpdateDevice();
                return;
            }

            // Reached for any mode other than NotFound and Normal; hImage is 0 because a detach
            // carries no image.
            pContext.szDevLink = DevicePathDfu;
            pContext.DfuGUID = GuidDfu;
            pContext.AppGUID = GuidApp;
            pContext.Operation = OPERATION_DETACH;
            pContext.hImage = 0;

            uint status;
            fixed (uint* pOperation = &OperationCode)
            {
                status = STDFUPRT_LaunchOperation(pContext, pOperation);
                if (status != STDFUPRT_NOERROR)
                {
                    pContext.ErrorCode = status;
                    HandleError(pContext);
                }
            }
        }

        // Function to launch the upgrade operation, it is processed at the Timer tick
        private unsafe void LaunchUpgrade()
        {
            // Starts the chain with an erase; when it reaches 100 % OnTimerTick launches the
            // download of the buffered image, then the verify upload.
            DFUThreadContext pContext = new DFUThreadContext();

            pContext.szDevLink = DevicePathDfu;
            pContext.DfuGUID = GuidDfu;
            pContext.AppGUID = GuidApp;
            pContext.Operation = OPERATION_ERASE;           // Operation under way
            pContext.bDontSendFFTransfersForUpgrade = 0;    // BOOL

            // Pending and Erase status are set before the checks; an early return goes through
            // HandleTxtError, whose UpgradeAborted assignment clears OperationPending and whose
            // status reset returns to Idle.
            OperationPending = true;
            UpgradeStatus = UpgradeStatus.Erase;
            try
            {
                LogUpgradeProgress("Start Erase Operation");

                if (!CorrectUpgradeFile)
                {
                    HandleTxtError("Failed to start erase operation - upgrade file error");
                    return;
                }

                // The device must reach dfuIDLE within about 0.5 s, otherwise the run stops before
                // any erase.
                if (!CheckDfuStatus())
                {
                    HandleTxtError("Failed to start erase operation - device communication error");
                    return;
                }

                // An image handle of 0 counts as failure even when preparation reports success.
                if (!file.PrepareImageForOperation(OPERATION_UPGRADE) || file.Image == 0)
                {
                    HandleTxtError("Failed to start erase operation - file error");
                    return;
                }

                pContext.hImage = file.Image;

                // Rev21 devices are told what the erase and download concern: a slave file needs a
                // slave id, a batch slave is first selected with CMD_SELECTSLAVE, and SetDFUMode
                // sends the mode block, with the file size for slaves.
                if (DfuRev21)
                {
                    if (SlaveFile && !CorrectSlaveId)
                    {
                        HandleTxtError("Failed to start erase operation - slave Id error");
                        return;
                    }


                    if (BatchEnabled && zenrolioSlaveId >= 0)
                    {
                        SendDFUCmd(CMD_SELECTSLAVE, zenrolioSlaveId);
                    }

                    SetDFUMode(SlaveFile, zenrolioSlaveId);

                } else if (BatchEnabled && zenrolioSlaveId == -1)
                {
                    // Without Rev21, a batch master upgrade is recorded so FinishBatchUpgrade
                    // later schedules the uninstall wait.
                    dfuRev21UpgradeMasterDone = true;
                }

                uint status;
                fixed (uint* pOperation = &OperationCode)
                {
                    status = STDFUPRT_LaunchOperation(pContext, pOperation);
                    if (status != STDFUPRT_NOERROR)
                    {
                        pContext.ErrorCode = status;
                        HandleError(pContext);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceManagementDfu.LogError("LaunchUpgrade - Erase Exception " + e.ToString());
                HandleTxtError("Failed Erase Operation");
            }
        }

        /// <summary>
        /// Called after a verified upload on Rev21 devices or in batch runs. Rev21 first stores the
        /// new version with CMD_FINALIZEDFUUPGRADE. A non-Rev21 batch with more steps returns the
        /// device to its application and defers the next step until FindDevice sees it again;
        /// otherwise the batch manager moves on, finishing when no step is left, and a plain run
        /// returns to the application.
        /// </summary>
        void BatchUpgradePhase()
        {
            if (DfuRev21) 
            {
                SendDFUCmd(CMD_FINALIZEDFUUPGRADE, -1);
            }

            HandleTxtSuccess("Device Successfully Upgraded");
            UpgradeStatus = UpgradeStatus.Idle;
            
            ProgressPercent = 0;

            if (!DfuRev21 && batchUpgradeMgr.HasNext())
            {
                batchUpgradeMgr.SetStepDone();
                // Setting the flag moves AppState to DFU_WAIT_FOR_APP, where the timer fails the
                // batch if the device does not come back within about 30 s.
                DefferedBatchUpgradeStep = true;
                EnterApp();
                return;
            }

            if (BatchEnabled && batchUpgradeMgr.Upgrading)
            {
                if (!batchUpgradeMgr.Next())
                {
                    FinishBatchUpgrade();
                }
            }
            else
            {
                EnterApp();
            }

            if (DeviceStatusChanged != null)
            {
                DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
            }
        }

        private void HandleError(DFUThreadContext context)
        {
            // Built in two assignments, the prefix and then the operation name, e.g. an erase
            // failure ends as " Error : Upgrade failed in operation ERASE"; an operation outside
            // the cases keeps the bare prefix.
            StatusString = " Error : Upgrade failed in operation ";

            switch (context.Operation)
            {
                case OPERATION_ERASE:
                    StatusString = StatusString + "ERASE";
                    break;
                case OPERATION_UPLOAD:
                    StatusString = StatusString + "UPLOAD";
                    break;
                case OPERATION_UPGRADE:
                    StatusString = StatusString + "DOWNLOAD";
                    break;
                case OPERATION_DETACH:
                    StatusString = StatusString + "DETACH";
                    break;
                case OPERATION_RETURN:
                    StatusString = StatusString + "RETURN";
                    break;
                case OPERATION_VERIFY:
                    StatusString = StatusString + "VERIFY";
                    break;
            }
            // Resets the run like HandleTxtError and also drops any deferred batch step;
            // OperationCode is not touched here.
            UpgradeAborted = true;
            this.UpgradeStatus = UpgradeStatus.Idle;
            AppState = DFU_START;
            ProgressPercent = 0;
            Upgrading = false;
            batchUpgradeMgr.Abort();
            DefferedBatchUpgradeStep = false;

            if (DeviceStatusChanged != null)
            {
                DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
            }

            LogUpgradeProgress("Upgrade Error : " + StatusString + " UpgradeAborted");
        }

        /// <summary>
        /// Shows and logs the text without changing any state.
        /// </summary>
        private void HandleTxtSuccess(string txt)
        {
            StatusString = txt;

            LogUpgradeProgress(txt);
        }

        /// <summary>
        /// Failure path for checks that stop a run: shows the text, marks the run aborted, which
        /// also clears OperationPending, and resets status, AppState, progress, Upgrading and the
        /// batch manager.
        /// </summary>
        private void HandleTxtError(string txt)
        {
            StatusString = txt;

            UpgradeAborted = true;
            this.UpgradeStatus = UpgradeStatus.Idle;
            AppState = DFU_START;
            ProgressPercent = 0;
            Upgrading = false;
            batchUpgradeMgr.Abort();

            if (DeviceStatusChanged != null)
            {
                DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
            }

            LogUpgradeProgress("Upgrade Error : " + StatusString + " UpgradeAborted");
        }

        /// <summary>
        /// Called from DFU_WAIT_FOR_APP after the timeout; HandleTxtError already sets DFU_START,
        /// so clearing the flag afterwards only resets the deferred step and its counter.
        /// </summary>
        private void HandleBatchUpgradeDelay()
        {
            HandleTxtError("Error : Upgrade failed to execute next step!");
            DefferedBatchUpgradeStep = false;
        }

        /// <summary>
        /// Only switches the state machine; the search itself happens in FindDevice on the
        /// following ticks.
        /// </summary>
        private void UpdateDevice()
        {
            // 1. Detach device: OPERATION_DETACH 
            // 2. * Timer 300ms loop to check if device is in Dfu, call WM_DeviceChange

            AppState = DFU_WAIT_FOR_DEVICE;
        }

        /// <summary>
        /// Same transition as in FindDevice and OnUpgradeDeviceChanged: a DFU-mode device during a
        /// run moves to DFU_DEVICE_FOUND; otherwise nothing changes.
        /// </summary>
        void Refresh()
        {
            if (DeviceMode > DeviceMode.Normal)
            {
                if (Upgrading)
                {
                    HandleTxtSuccess("Successfully entered DFU Mode");
                    AppState = DFU_DEVICE_FOUND;
                }
            }
        }

        /// <summary>
        /// Unlike the normal start check, this one ignores DefferedUninstall and the slave-file
        /// rule, but requires Idle status even after an abort.
        /// </summary>
        public bool CanExecuteStartForcedUpgradeCommand()
        {
            if (File.Status == FileStatus.Empty || File.Status == FileStatus.FileError || File.Status == FileStatus.DeviceError)
            {
                return false;
            }
            if (DeviceMode == DeviceMode.NotFound || DeviceMode == DeviceMode.Unnamed_Old_Dfu)
            {
                return false;
            }
            if (Upgrading)
            {
                return false;
            }
            if (UpgradeStatus != UpgradeStatus.Idle)
            {
                return false;
            }
            // Check if File correct
            if (File.Status < FileStatus.Correct)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The slave id is stored even when no device is found. A device already in a DFU mode
        /// starts at DFU_BEGIN; one in normal mode first enters DFU mode. UpgradeAborted = false
        /// also clears OperationPending.
        /// </summary>
        public void ExecuteStartForcedUpgradeCommand(int slaveId)
        {
            zenrolioSlaveId = slaveId;
            if (DeviceMode == DeviceMode.NotFound)
            {
                return;
            }
            if (DeviceMode > DeviceMode.Normal)
            {
                AppState = DFU_BEGIN;
            }
            else
            {
                AppState = DFU_ENTER_DFUMODE;
            }
            Upgrading = true;
            UpgradeAborted = false;
            HandleTxtSuccess(" Forced Upgrade started");
            ProgressPercent = 0;
        }

        /// <summary>
        /// A non-Idle status is accepted when the last run aborted. The last rule refuses a slave
        /// file for a DFU-mode device without Rev21, and it is reached only with a status at or
        /// above Correct.
        /// </summary>
        public bool CanExecuteStartUpgradeCommand()
        {
            if (DeviceMode == DeviceMode.NotFound || DeviceMode == DeviceMode.Unnamed_Old_Dfu)
            {
                return false;
            }
            if (Upgrading)
            {
                return false;
            }
            if (DefferedUninstall)
            {
                return false;
            }

            if ((UpgradeStatus != UpgradeStatus.Idle) && (!UpgradeAborted))
            {
                return false;
            }
            // Check if File correct ( Taken into account by the State )
            if (File.Status < FileStatus.Correct)
            {
                return false;
            }
            // Will not upgrade DFU Rev2.0 slave with firmware #2.0 
            if ((File.Status == FileStatus.CorrectSlave) && (DfuMode) && !DfuRev21)
            {
                return false;
            }

            return true;
        }

        public void ExecuteStartUpgradeCommand(int slaveId)
        {
            zenrolioSlaveId = slaveId;

            // These two assignments come first because their setters rewrite AppState; placed
            // after the state choice below, they would reset it to DFU_START.
            DefferedUninstall = false;
            DefferedBatchUpgradeStep = false;
            LogUpgradeProgress("+++ Start Upgrade for device " + DeviceName + " +++");

            if (DeviceMode == DeviceMode.NotFound)
            {
                return;
            }
            if (DeviceMode > DeviceMode.Normal)
            {
                AppState = DFU_BEGIN;
                HandleTxtSuccess("Upgrade started");
            }
            else
            {
                AppState = DFU_ENTER_DFUMODE;
                HandleTxtSuccess("Upgrade started - entering DFU mode...");
            }
            Upgrading = true;
            UpgradeAborted = false;
            ProgressPercent = 0;
        }

        /// <summary>
        /// Clears deferred work and the master flag, then lets the batch manager start; a false
        /// from Start aborts through HandleTxtError.
        /// </summary>
        public void ExecuteStartBatchUpgradeCommand()
        {
            if (!batchUpgradeMgr.Enabled) return;

            LogUpgradeProgress("Start Batch Upgrade for device " + DeviceName);

            DefferedUninstall = false;
            AppState = DFU_START;
            DefferedBatchUpgradeStep = false;
            dfuRev21UpgradeMasterDone = false;

            if (!batchUpgradeMgr.Start())
            {
                HandleTxtError("Failed to start upgrade operation - upgrade Device state error");
            }

        }

        public void ExecuteBatchUpgradeStep(int slaveId)
        {
            if (DeviceMode == DeviceMode.NotFound)
            {
                return;
            }

            // A non-negative id selects the batch slave file and -1 the master file; the new file
            // is validated against the current device before anything starts.
            zenrolioSlaveId = slaveId;

            if (slaveId >= 0)
            {
                file = batchUpgradeMgr.FileSlave;
            }
            else
            {
                file = batchUpgradeMgr.FileMaster;
            }

            CheckValidUpgradeFile();

            if (!CorrectUpgradeFile)
            {
                HandleTxtError("Failed to start upgrade operation - upgrade file error");
                return;
            }

            // Without Rev21 a slave is upgraded only from normal mode, where the HID detach report
            // carries its id.
            if (!DfuRev21 && (DeviceMode != DeviceMode.Normal && slaveId >= 0))
            {
                HandleTxtError("Slave Device MUST be in Normal mode...");
                return;
            }

            if (DeviceMode > DeviceMode.Normal)
            {
                AppState = DFU_BEGIN;
                HandleTxtSuccess("Upgrade started");
            }
            else
            {
                AppState = DFU_ENTER_DFUMODE;
                HandleTxtSuccess("Upgrade started - entering DFU mode...");
            }
            Upgrading = true;
            UpgradeAborted = false;
            ProgressPercent = 0;

            if (DeviceStatusChanged != null)
            {
                DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
            }

        }

        /// <summary>
        /// Opening a file is refused while a run, a deferred uninstall or any non-Idle status is
        /// active.
        /// </summary>
        public bool CanExecuteOpenFileCommand()
        {
            if (Upgrading)
            {
                return false;
            }
            if (DefferedUninstall)
            {
                return false;
            }

            if (UpgradeStatus != UpgradeStatus.Idle)
            {
                return false;
            }

            return true;
        }

        public bool ExecuteOpenFileCommand(String fileName)
        {
            batchUpgradeMgr.ResetFiles();

            // Names containing ".zedfu" in any letter case are batch files, and the batch master
            // file becomes the current file; other names are loaded into the current file object
            // through FileName.
            if (fileName.ToLower().Contains(".zedfu"))
            {
                if (!batchUpgradeMgr.OpenBatchUpgradeFile(fileName))
                {
                    return false;
                }
                file = batchUpgradeMgr.FileMaster;
            }
            else
            {
                FileName = fileName;
            }

            batchUpgradeMgr.ResetStatus();
            StatusString = "Idle";
            // Validation is recomputed against the device found so far; the return value reports
            // only whether the file opened, not whether it matches.
            CheckValidUpgradeFile();
            return file.Opened;
        }

        // Obtains the mapping structures from an open device!
        private unsafe void CreateMappingFromDevice()
        {
            // Create a mapping buffer in file structure with all sectors defined
            MAPPING* map = (MAPPING*)file.pMapping;

            // Pins file.NbAlternates so the native call writes the alternate count straight into
            // the file object; the starting pointer is the file's existing mapping, and PMapping
            // is replaced only on success.
            fixed (uint* numAlt = &file.NbAlternates)
            {
                if (STDFUPRT_CreateMappingFromDevice(DevicePathDfu, &map, numAlt) == STDFUPRT_NOERROR)
                {
                     file.PMapping = map;
                }
            }
        }

        /// <summary>
        /// Handler form of Refresh that also revalidates the file against the device.
        /// </summary>
        private void OnUpgradeDeviceChanged(object sender, UpgradeDeviceChangedEventArgs args)
        {
            if (DeviceMode > DeviceMode.Normal)
            {
                if (Upgrading)
                {
                    HandleTxtSuccess("Successfully entered DFU Mode");
                    AppState = DFU_DEVICE_FOUND;
                }
            }
            CheckValidUpgradeFile();
        }

        /// <summary>
        /// String.Compare with ignoreCase true returns 0 for names equal apart from case, e.g.
        /// "Prod" and "PROD"; callers treat any nonzero result as a different device.
        /// </summary>
        static int CheckFileMatch(String devName, String name)
        {
            return String.Compare(devName, name, true);
        }

        public void CheckValidUpgradeFile()
        {
            // Sets file.Status from device name, slave markers and versions, returning as soon as
            // a status is decided. Example in Dfu mode: device "PROD", file target "PROD-SLAVE"
            // strips to "PROD", the names match, and the target contains "SLAVE", so the result is
            // CorrectSlave without a version test.
            int hyphen = 0;
            int iOldSlave = 0;
            
            // A file that is not open keeps its status.
            if (!file.Opened) return;

            // Check if no device found
            if (DeviceMode == DeviceMode.NotFound || DeviceMode == DeviceMode.Unnamed_Old_Dfu)
            {
                // With no usable device an accepted file drops back to Opened, so
                // CorrectUpgradeFile is false until a device is found again.
                if (file.Status >= FileStatus.Correct)
                {
                    file.Status = FileStatus.Opened;
                }
                return;
            }

            // Check if target name is slave for a DFU 2.10 device
            if (DfuRev21)
            {
                CheckValidUpgradeFileDfuRev21();
                return;
            }

            // Fix extended slave name
            String checkDeviceName = deviceName;
            String checkFileName = file.TargetName;

            // The target name is cut at "-SLAVE" before comparing, e.g. "PROD-SLAVE" becomes
            // "PROD".
            hyphen = file.TargetName.IndexOf("-SLAVE");
            if (hyphen >= 0)
            {
                checkFileName = file.TargetName.Remove(hyphen);
            }

            // Remove previous slave extension
            if ((DeviceMode == DeviceMode.Unnamed_Dfu) && (file.Status >= FileStatus.Correct))
            {
                // For an unnamed DFU device a file already at Correct or above stays Correct,
                // except a slave file while idle and not aborted, which becomes DeviceError.
                if ((hyphen >= 0) && (UpgradeStatus == UpgradeStatus.Idle) && !UpgradeAborted)
                {
                    file.Status = FileStatus.DeviceError;
                    return;
                }
                file.Status = FileStatus.Correct;
                return;
            }

            // Check if string 1 is Raw-Converted device
            iOldSlave = deviceName.IndexOf("-SLAVE");
            if (iOldSlave >= 0)
            {
                checkDeviceName = deviceName.Remove(iOldSlave);
            }

            if (DeviceMode == DeviceMode.Dfu)
            {
                // A Dfu device whose name carries the slave suffix makes the file DeviceError
                // while idle and not aborted; otherwise the stripped names must match.
                if ((iOldSlave > 0) && (UpgradeStatus == UpgradeStatus.Idle) && !UpgradeAborted)
                {
                    file.Status = FileStatus.DeviceError;
                    return;
                }
                if (CheckFileMatch(checkDeviceName, checkFileName) != 0)
                {
                    file.Status = FileStatus.Different;
                    return;
                }
            }
            else if (DeviceMode == DeviceMode.Normal)
            {
                // In normal mode the full product name is compared, with no suffix removed from
                // the device name.
                if (CheckFileMatch(deviceName, checkFileName) != 0)              // Check Device Id strings
                {
                    file.Status = FileStatus.Different;
                    return;
                }
            }

            // Check if target name is slave
            if (file.TargetName.Contains("SLAVE"))
            {
                file.Status = FileStatus.CorrectSlave;
                return;
            }

            // Then Check Version
            if (file.VersionNumber < VersionNumberApp)
            {
                // A file version below the running firmware, e.g. 310 against 312, is Older; an
                // equal version still counts as Correct.
                file.Status = FileStatus.Older;
                return;
            }

            file.Status = FileStatus.Correct;
        }

        public void CheckValidUpgradeFileDfuRev21()
        {
            // Rev21 rules: the "-SLAVE" suffix on the target alone marks a slave file, an unnamed
            // DFU device accepts any file, a named device needs matching stripped names, and only
            // master files get the version test.
            int hyphen = 0; ;
            bool slave = false;

            // Fix extended slave name
            String checkDeviceName = deviceName;
            String checkFileName = file.TargetName;

            hyphen = file.TargetName.IndexOf("-SLAVE");
            if ( hyphen >= 0 )
            {
                checkFileName = file.TargetName.Remove(hyphen);
                slave = true;
            }

            hyphen = deviceName.IndexOf("-SLAVE");
            if (hyphen >= 0)
            {
                checkDeviceName = deviceName.Remove(hyphen);
            }

            // Remove previous slave extension
            if (DeviceMode == DeviceMode.Unnamed_Dfu)
            {
                if (slave)
                {
                    file.Status = FileStatus.CorrectSlave;
                    return;
                }
                file.Status = FileStatus.Correct;
                return;
            }

            if (CheckFileMatch(checkDeviceName, checkFileName) != 0)
            {
                file.Status = FileStatus.Different;
                return;
            }

            if (slave)
            {
                file.Status = FileStatus.CorrectSlave;
                return;
            }

            // Then Check Version
            if (file.VersionNumber < VersionNumberApp)
            {
                file.Status = FileStatus.Older;
                return;
            }

            file.Status = FileStatus.Correct;
        }

        // Connect to HID device and get version number
        public bool FindDevice()
        {
            // Prefers the connected USB application: then the device is in normal mode and name
            // and version come from it. Otherwise a device already known to be in DFU mode counts
            // as found, and only when it is not is the DFU interface scanned. Unless it returns
            // early, the method revalidates the file and raises DeviceStatusChanged, even after a
            // caught exception.
            bool bRet = false;

            try
            {
                bRet = TelreroUSB.Instance.IsConnected;
                if (bRet == false)
                {
                    if (DfuMode)
                    {
                        bRet = true;
                        // Returns early, without revalidating or raising DeviceStatusChanged,
                        // while the state machine is already at DFU_DEVICE_FOUND.
                        if (AppState == DFU_DEVICE_FOUND)
                        {
                            return bRet;
                        }
                    }
                    else
                    {
                        bRet = FindDeviceDfu();
                    }
                }
                else
                {
                    DeviceMode = DeviceMode.Normal;
                    DeviceName = TelreroUSB.Instance.ProductString;
                    TelreroDFU.Instance.Device.DeviceName = TelreroUSB.Instance.ProductString;
                    // The field takes the major part first and the setter then adds the minor part
                    // and formats, e.g. revision 1.5 gives 100, then 105, shown as " 01.05".
                    versionNumberApp = (uint)(TelreroUSB.Instance.MajorRevision * 100);
                    VersionNumberApp += TelreroUSB.Instance.MinorRevision;
                    // Being back in normal mode is what continues a deferred batch step.
                    CheckNextBatchUpgradeStep();
                }

                // During a run a DFU-mode device moves the state machine to DFU_DEVICE_FOUND,
                // which ends DFU_WAIT_FOR_DEVICE.
                if (DeviceMode > DeviceMode.Normal)
                {
                    if (Upgrading)
                    {
                        HandleTxtSuccess("Successfully entered DFU Mode");
                        AppState = DFU_DEVICE_FOUND;
                    }
                }

                if (!bRet)
                {
                    // Nothing found clears name, mode, versions and slave info.
                    ResetDeviceData();
                }

                CheckValidUpgradeFile();
            }
            catch (Exception e)
            {
                DeviceManagementDfu.LogError("FindDevice - Exception " + e.ToString());
            }

            if (DeviceStatusChanged != null)
            {
                DeviceStatusChanged(this, new DeviceStatusChangedEventArgs());
            }

            return bRet;
        }

        void ResetDfuRev21DeviceInfo()
        {
            DfuRev20 = false;
            DfuRev21 = false;
            dfuSlaves.Clear();
        }

        void LogUpgradeProgress(String msg)
        {
            // Every progress line goes to DeviceManagementDfu.LogError with a fixed prefix; the
            // flag is a field with no setter here.
            if (!logUpgradeProgress)
            {
                return;
            }

            DeviceManagementDfu.LogError(" Device Upgrade Progress Log: " + msg);
        }

        public void ResetDeviceData()
        {
            versionNumberAppString = "";
            versionNumberDfuString = "";
            DeviceModeString = "";
            DeviceName = "Device not found";
            DeviceMode = DeviceMode.NotFound;
            ResetDfuRev21DeviceInfo();
            // The status text is reset only when no run is active, so the progress text of a
            // running operation is not overwritten.
            if (UpgradeStatus == UpgradeStatus.Idle)
            {
                StatusString = "Idle";
            }
        }

        public bool FindDeviceUsbClass()
        {
            // The path array has 128 slots; the search stops at the first empty slot or the first
            // path containing both VID and PID as upper-case hex without leading zeros, e.g. a VID
            // of 0x483 is searched as "483".
            string[] stringPath = new string[128];
            int i = 0;
            bool deviceFound = false;

            try
            {
                if (deviceManagement.FindDeviceFromGuid(GuidUsbClass, ref stringPath))
                {
                    do
                    {
                        if (stringPath[i] == null)
                        {
                            break;
                        }
                        else
                        {
                            deviceFound = (stringPath[i].Contains(String.Format("{0:X}",TelreroUSB.Instance.VID)) && stringPath[i].Contains(String.Format("{0:X}",TelreroUSB.Instance.PID)));

                            if (deviceFound)
                            {
                                usbDeviceFound = true;
                                LogUpgradeProgress("Found Telrero USB Class Device");
                                break;
                            }
                        }
                        i++;
                    } while (i != stringPath.Length);
                }
            }
            catch (Exception e)
            {
                // On an exception the DFU version is cleared too and false is returned.
                DeviceManagementDfu.LogError("FindDeviceUsbClass Exception " + e.ToString());
                versionNumberDfu = 0;
                deviceFound = false;
            }
            return deviceFound;
        }



        public bool FindDeviceDfu()
        {
            // Walks the listed DFU interface paths in order, storing each in DevicePathDfu and
            // reading its mapping; the first path whose name read succeeds ends the search. While
            // an operation is pending no name is read, so the loop only refreshes mappings. For
            // Rev21 devices slave info is read as well, with up to three attempts.
            bool dfuMode = true;
            string[] stringPath = new string[128];
            int i = 0;

            try
            {
                if (deviceManagement.FindDeviceFromGuid(GuidDfu, ref stringPath))
                {
                    i = 0;
                    do
                    {
                        // DevicePathDfu is assigned before the null test, so when the loop stops
                        // on an empty slot the field holds null afterwards.
                        DevicePathDfu = stringPath[i];
                        if (DevicePathDfu == null)
                        {
                            break;
                        }
                        CreateMappingFromDevice();

                        if (operationPending == false)
                        {
                            if (useAsyncMethods)
                            {
                                // This path blocks on .Result for the combined name and slave read
                                // and ends the search after the first path, whatever the result.
                                dfuMode = GetDFUDeviceInfo(DevicePathDfu).Result;
                                break;
                            }

                            dfuMode = GetDFUDeviceName(DevicePathDfu);
                            if (dfuMode)
                            {
                                if (DfuRev21)
                                {
                                    GetDFUSlaveInfoWithRetry();
                                }
                                break;
                            }
                            
                        }
                        i++;
                    } while (i != stringPath.Length);
                }
                else
                {
                    dfuMode = false;
                }
            }
            catch (Exception e)
            {
                DeviceManagementDfu.LogError("FindDeviceDfu Exception " + e.ToString());
                versionNumberDfu = 0;
                // The exception is logged and rethrown; FindDevice catches it.
                throw;
            }

            return dfuMode;
        }

        public static async Task TimeoutAfter(Task task, int millisecondsTimeout)
        {
            // Waits for whichever finishes first, the task or a delay of the given milliseconds.
            // If the task wins it is awaited again so that any exception it holds is rethrown; if
            // the delay wins the method returns while the task keeps running, so callers must
            // check task.Status afterwards.
            if (task == await TaskEx.WhenAny(task, TaskEx.Delay(millisecondsTimeout)))
            {
                await task;
                return;
            }
        }

        bool TestDelay()
        {
            Thread.Sleep(15000);
            return true;
        }
        private async Task<bool> TestAsync()
        {
            await TaskEx.Run(() => TestDelay());
             return true;
        }

        private async void TestTask()
        {
            // Worked case of TimeoutAfter: the work sleeps 15 s against a 10 s timeout, so after
            // the await the task is still running and its result is not read.
            var task = TestAsync();

            await UpgradeDevice.TimeoutAfter(task, 10000);

            if (task.Status == TaskStatus.RanToCompletion)
            {
                bool result = task.Result;
            }
        }

        async Task<bool> GetDFUDeviceNameAsync(String devicepath)
        {
            // Runs the blocking name read on a pool thread so TimeoutAfter can stop waiting for
            // it.
            return await TaskEx.Run(() => GetDFUDeviceName(devicepath));
       }

        private async Task<bool> GetDFUSlaveInfoAsync()
        {
            bool slaveInfoRead = false;

            await TaskEx.Run(() =>
            {
                // The lambda writes the captured local, which is read only after the awaited task
                // has finished.
                slaveInfoRead = GetDFUSlaveInfoWithRetry();
            });

            return slaveInfoRead;
        }

        private async Task<bool> GetDFUDeviceInfo(String devicepath)
        {
            bool devFound = false;

            // The name read gets 10 s; a task still running after that counts as not found.
            var task = GetDFUDeviceNameAsync(devicepath);
            await UpgradeDevice.TimeoutAfter(task, 10000);

            if (task.Status == TaskStatus.RanToCompletion)
            {
                devFound = task.Result;
            }
            else
            {
                devFound = false;
            }

            // For Rev21 devices the slave read, allowed 15 s, decides the result and replaces the
            // name result.
            if (DfuRev21)
            {
                var task21 = GetDFUSlaveInfoAsync();
                await UpgradeDevice.TimeoutAfter(task21, 15000);

                if (task21.Status == TaskStatus.RanToCompletion)
                {
                    devFound = task21.Result;
                }
                else
                {
                    devFound = false;
                }
            }

            return devFound;
        }

        private unsafe bool GetDFUDeviceName(String devicepath)
        {
            // Opens the device, selects alternate lastAltSetIdx, sets the address pointer with
            // CMD_SETADDRESSPOINTER, uploads 64 bytes and parses "VER", two DFU version digits,
            // two firmware digits and the product name. Example: "VER20" + "12" + "PROD" gives DFU
            // 200 (DfuRev20), firmware 102 shown as " 01.02", name "PROD" and mode Dfu. False
            // comes only from a failed open, alternate selection or upload.
            bool dfuDevice = true;
            uint hDevice = 0;
            DFUSTATUS dfuStatus = new DFUSTATUS();
            uint lastAltSetIdx = 1;
            Byte[] buffer = new Byte[255];
            String nameBlock;

            // Versions and mode are cleared first, so an early failure leaves the device reported
            // as not found or unnamed.
            versionNumberDfu = 0;
            versionNumberFlash = 0;
            DeviceMode = DeviceMode.NotFound;

            fixed (Byte* buf = buffer)
            {
                if (STDFU_Open(devicepath, &hDevice) == STDFUPRT_NOERROR)
                {
                    fixed (USB_DEVICE_DESCRIPTOR* pUsbDevDescr = &usbDevDescr)
                    {
                        if (STDFU_GetDeviceDescriptor(&hDevice, pUsbDevDescr) == STDFUPRT_NOERROR)
                        {
                            Vid = usbDevDescr.idVendor;
                            Pid = usbDevDescr.idProduct;
                            Bcd = usbDevDescr.bcdDevice;
                        }
                    }
                    // The last alternate of the mapping is selected, e.g. 3 alternates give index
                    // 2; with no mapping read the default 1 is used.
                    if (file.NbAlternates > 0)
                    {
                        lastAltSetIdx = file.NbAlternates - 1;
                    }

                    if (STDFU_SelectCurrentConfiguration(&hDevice, 0, 0, lastAltSetIdx) == STDFUPRT_NOERROR)
                    {
                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        // The loop clears status until the device reports dfuIDLE. Like the other
                        // waits here it gives up after TIMEOUT_DFU_STATUS_LOOPS_NUM tries, so a
                        // device that never returns to idle does not block the calling thread.
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }

                        // Five bytes are sent: the command byte followed by four zero bytes.
                        buf[0] = CMD_SETADDRESSPOINTER;
                        buf[1] = 0x00;
                        buf[2] = 0x00;
                        buf[3] = 0x00;
                        buf[4] = 0x00;
                        STDFU_Dnload(&hDevice, buf, 5, 0);

                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }

                        if (STDFU_Upload(&hDevice, buf, 64, 1) == STDFUPRT_NOERROR)
                        {
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                            for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                            {
                                STDFU_Clrstatus(&hDevice);
                                STDFU_Getstatus(&hDevice, &dfuStatus);
                            }

                            // The whole 255-byte buffer becomes DeviceName at first; it is
                            // replaced below by the null-terminated text read from the start of
                            // the buffer.
                            nameBlock = System.Text.Encoding.ASCII.GetString(buffer);
                            DeviceName = nameBlock;
                            int n = nameBlock.Length;
                            for (int i = 0; i < n; i++)
                            {
                                if (buf[i] == 0) break;
                            }
                            nameBlock = Marshal.PtrToStringAnsi((IntPtr)buf);
                            n = nameBlock.Length;

                            if (n < 5)                                                  // less then 5 characters for "VER1" Product Name
                            {
                                DeviceName = "Unnamed DFU Device";
                                versionNumberDfu = 0;
                                DeviceMode = DeviceMode.Unnamed_Old_Dfu;
                            }
                            else
                            {
                                if ((buf[0] == 'V') && (buf[1] == 'E') && (buf[2] == 'R'))
                                {
                                    // Digits are ASCII, so subtracting 0x30 gives their value: '2'
                                    // (0x32) and '0' (0x30) make 2 * 100 + 0 = 200.
                                    versionNumberDfu = buf[3];
                                    versionNumberDfu -= 0x30;
                                    versionNumberDfu *= 100;
                                    VersionNumberDfu += (byte)(buf[4] - 0x30);

                                    // A version of 210 or more marks Rev21 and exactly 200 marks
                                    // Rev20; other values set neither flag here.
                                    if (versionNumberDfu >= 210)
                                    {
                                        DfuRev21 = true;
                                    }
                                    if (versionNumberDfu == 200)                                                        // Check for DFUplug 2.00
                                    {
                                        DfuRev20 = true;
                                    }

                                    if ((buf[5] == 0xFF) || (buf[5] == 0x00))                                              // not define firmware version
                                    {
                                        DeviceName = "Unnamed DFU Device";
                                        DeviceMode = DeviceMode.Unnamed_Dfu;
                                    }
                                    else
                                    {
                                        // Same digit arithmetic for the firmware version at
                                        // offsets 5 and 6; assigning VersionNumberApp also formats
                                        // its string.
                                        uint appVersion = buf[5];
                                        appVersion -= 0x30;
                                        appVersion *= 100;
                                        appVersion += (byte)(buf[6] - 0x30);
                                        versionNumberFlash = appVersion;                                                // Show valid firmware version
                                        VersionNumberApp = versionNumberFlash;                                          // the firmware that is started

                                        // The product name starts at offset 7, right after the
                                        // seven version characters.
                                        DeviceName = nameBlock.Substring(7);
                                        DeviceMode = DeviceMode.Dfu;

                                        if (DfuRev21)
                                        {
                                            dfuSlaves.DeviceName = DeviceName;
                                            dfuSlaves.Rev21 = true;

                                            // Rev21 devices get the slave count to scan at once,
                                            // while this handle is still open; SendDFUCmd opens a
                                            // handle of its own.
                                            SendCmdDeviceConfigSlavesNumber();
                                        }
                                        else
                                        {
                                            dfuSlaves.Rev21 = false;
                                        }
                                    }
                                }
                                else
                                {
                                    DeviceName = "Unnamed DFU Device";
                                    DeviceMode = DeviceMode.Unnamed_Old_Dfu;
                                }
                            }
                        }
                        else
                        {
                            DeviceName = "Unnamed DFU Device";
                            DeviceMode = DeviceMode.Unnamed_Old_Dfu;
                            dfuDevice = false;
                        }
                        
                        // The device is returned towards dfuIDLE, as far as 50 clear-and-read
                        // tries allow, before the handle is closed.
                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }
                    }
                    else
                    {
                        DeviceName = "DFU Device Error";
                        DeviceMode = DeviceMode.Unnamed_Old_Dfu;
                        dfuDevice = false;
                    }
                    STDFU_Close(&hDevice);
                }
                else
                {
                    dfuDevice = false;
                }
            }
            LogUpgradeProgress("GetDFUDeviceName done - " + DeviceName);

            return dfuDevice;
        }

        private bool GetDFUSlaveInfoWithRetry()
        {
            bool res = false;

            // Up to three reads; success needs a true result and DfuHaveSlaves together, so a read
            // reporting no slaves is retried, and after three such reads the last result, which
            // can be true, is returned.
            for (int i = 0; i < 3; i++)
            {
                res = GetDFUSlaveInfo(DevicePathDfu);
                if (res && DfuHaveSlaves)
                {
                    LogUpgradeProgress("GetDFUSlaveInfo Done");
                    return true;
                }
            }

            LogUpgradeProgress("FAILED TO SCAN DFU DEVICE 3 times in GetDFUSlaveInfo");
            return res;
        }


        public Boolean DeviceArrived(String path)
        {
            // A path with the application's hex VID and PID reports arrival without a rescan; any
            // other path triggers FindDevice.
            if (path.Contains(String.Format("{0:X}", TelreroUSB.Instance.VID)) && path.Contains(String.Format("{0:X}", TelreroUSB.Instance.PID)))
            {
                return true;
            }
            return FindDevice();
        }

        public Boolean TryToUninstallDevice()
        {
            // Uninstalls only when the USB class device is listed; false lets
            // DFU_WAIT_FOR_UNINSTALL keep counting.
            if (FindDeviceUsbClass())
            {
                UninstallDevices();
                return true;
            }
            
            return false;
        }

        public void UninstallDevices()
        {
            bool bret = TelreroUSB.Instance.UninstallDevices();
            // Clearing DefferedUninstall ends DFU_WAIT_FOR_UNINSTALL and returns AppState to
            // DFU_START. If uninstalling fails while the application is connected, a reboot is
            // requested instead.
            DefferedUninstall = false;

            if (!bret && TelreroUSB.Instance.IsConnected)
            {
                TelreroUSB.Instance.RequestReboot();
            }
            LogUpgradeProgress("Device Uninstall Command Done");
        }

        public Boolean DeviceRemoved(String path)
        {
            // While in a DFU mode, removal of a path containing "HID" is ignored; any other
            // removal clears mode and slave info and rescans.
            if ((DeviceMode > DeviceMode.Normal) && (path.Contains("HID")))
            {
                return true;
            }
            DeviceMode = DeviceMode.NotFound;
            ResetDfuRev21DeviceInfo();

            return FindDevice();
        }

        public bool FeatureReportOutHidDetach()
        {
            bool result = false;
            byte[] report = new byte[3];
            // Three-byte feature report: USB_SYS_DFU_RESET, then 0xAA and 0 for the master or 0xBB
            // and the slave id, e.g. slave 2 gives 0x44, 0xBB, 0x02. Nothing is sent while the
            // application is disconnected, and false is returned.
            report[0] = (byte)USB_SYS_DFU_RESET;

            if (zenrolioSlaveId == -1)
            {
                report[1] = 0xAA;
                report[2] = 0X00;
            }
            else
            {
                report[1] = 0xBB;
                report[2] = (byte)zenrolioSlaveId;
            }

            if(TelreroUSB.Instance.IsConnected)
            {
                result = TelreroUSB.Instance.WriteFeatureReport(report);
            }
            return result;
        }

        public void GetHidRevisionNumber()
        {
            byte nTry = 0;
            byte[] featureData = new byte[InFeatureReportExtensionsDfu.GetLength(InFeatureReportDfu.Revision_Number)];

            // The first byte carries the report id; while the reply does not echo it the request
            // repeats, at most 10 more times. Bytes 1 and 2 are major and minor, e.g. 2 and 7 give
            // 207, shown as " 02.07".
            featureData[0] = (byte)InFeatureReportDfu.Revision_Number;
            Hid.HidD_GetFeature(hidHandle, featureData, featureData.Length);
            while (featureData[0] != (byte)InFeatureReportDfu.Revision_Number && nTry < 10)
            {
                featureData[0] = (byte)InFeatureReportDfu.Revision_Number;
                Hid.HidD_GetFeature(hidHandle, featureData, featureData.Length);
                nTry++;
            }
            versionNumberApp = (uint)featureData[1] * 100;
            VersionNumberApp += featureData[2];
        }

        public unsafe bool OpenDeviceCheck()
        {
            bool res = true;
            uint hDevice;
            // Opens and closes the device once; only the open result decides the return value.
            uint status = STDFU_Open(DevicePathDfu, &hDevice);

            STDFU_Close(&hDevice);

            if (status != STDFUPRT_NOERROR)
            {
                res = false;
            }

            return res;
        }

        public unsafe bool SetDFUMode(bool slave, int slaveId)
        {
            uint hDevice = 0;
            DFUSTATUS dfuStatus = new DFUSTATUS();

            // Sends a 32-byte CMD_SETDFUMODE block with unused bytes 0xFF. For a slave: 0x11, the
            // file size as four little-endian bytes and the slave id, e.g. size 0x00012345 gives
            // 0x45, 0x23, 0x01, 0x00; a zero size or id -1 returns false before any transfer. For
            // the master, byte 1 is SLAVES_NUM_MAX.
            uint nConfigIdx = 0, nInterfaceIdx = 0, nAltSetIdx = 1;

            uint size = 32;
            uint dlen = file.DataSize;

            // The master flag is set before the checks and the transfer, so it stays set even if
            // the device cannot be opened.
            if (!slave) dfuRev21UpgradeMasterDone = true;

            Byte[] buffer = new Byte[32];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0xFF;
            }

            buffer[0] = CMD_SETDFUMODE;
            if (slave)
            {
                if (dlen == 0 || slaveId == -1)
                {
                    return false;
                }
                buffer[1] = 0x11;

                buffer[2] = (Byte)(dlen & (0x000000FF));
                buffer[3] = (Byte)((dlen >> 8) & (0x000000FF));
                buffer[4] = (Byte)((dlen >> 16) & (0x000000FF));
                buffer[5] = (Byte)((dlen >> 24) & (0x000000FF));

                buffer[6] = (Byte)slaveId;
            }
            else
            {
                buffer[1] = SLAVES_NUM_MAX;
            }
            fixed (Byte* buf = buffer)
            {
                if (STDFU_Open(DevicePathDfu, &hDevice) == STDFUPRT_NOERROR)
                {
                    if (STDFU_SelectCurrentConfiguration(&hDevice, nConfigIdx, nInterfaceIdx, nAltSetIdx) == STDFUPRT_NOERROR)
                    {
                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }

                        STDFU_Dnload(&hDevice, buf, size, 0);

                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }

                    }
                    LogUpgradeProgress("SetDFUMode Done");
                    // True once the device opened, whether or not the alternate selection and
                    // transfer succeeded.
                    return true;
                }
                else
                {
                    LogUpgradeProgress("FAILED TO OPEN DEVICE in SetDFUMode");
                    return false;
                }
            }
        }

        public unsafe bool SendDFUCmd(int cmd, int arg = -1)
        {
            uint hDevice = 0;
            DFUSTATUS dfuStatus = new DFUSTATUS();

            uint nConfigIdx = 0, nInterfaceIdx = 0, nAltSetIdx = 1;

            uint size = 1;

            // Commands go only to Rev21 devices; for others the call reports success without any
            // transfer.
            if (!DfuRev21)
            {
                return true;
            }

            Byte[] buffer = new Byte[32];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0xFF;
            }

            // Transfer length depends on the command: 3 bytes for CMD_FINALIZEDFUUPGRADE (command,
            // major, minor), 2 for CMD_SELECTSLAVE and CMD_SETSLAVESNUM (command, then the
            // argument as a byte, so -1 becomes 0xFF), 1 byte otherwise.
            buffer[0] = (Byte)cmd;
            if (cmd == CMD_FINALIZEDFUUPGRADE)
            {
                size = 3;

                // Finalize 2.1 upgrade and store new version number
                buffer[1] = (Byte)file.VersionMajor;
                buffer[2] = (Byte)file.VersionMinor;

                LogUpgradeProgress(String.Format("SendDFUCmd  CMD_FINALIZEDFUUPGRADE {0}.{1}", file.VersionMajor, file.VersionMinor));
            }
            else if (cmd == CMD_SELECTSLAVE)
            {
                size = 2;
                buffer[1] = (Byte)arg;
                LogUpgradeProgress(String.Format("SendDFUCmd  CMD_SELECTSLAVE {0}", arg));
            }
            else if (cmd == CMD_SETSLAVESNUM)
            {
                size = 2;
                buffer[1] = (Byte)arg;
                LogUpgradeProgress(String.Format("SendDFUCmd  CMD_SETSLAVESNUM {0}", arg));
            }

            fixed (Byte* buf = buffer)
            {
                if (STDFU_Open(DevicePathDfu, &hDevice) == STDFUPRT_NOERROR)
                {
                    if (STDFU_SelectCurrentConfiguration(&hDevice, nConfigIdx, nInterfaceIdx, nAltSetIdx) == STDFUPRT_NOERROR)
                    {
                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }

                        STDFU_Dnload(&hDevice, buf, size, 0);

                        STDFU_Getstatus(&hDevice, &dfuStatus);
                        for (int tries = 0; dfuStatus.bState != STATE_DFU_IDLE && tries < TIMEOUT_DFU_STATUS_LOOPS_NUM; tries++)
                        {
                            // After a reset command the device may never return to dfuIDLE, so the
                            // wait ends at once.
                            if (cmd == CMD_RESETDFUDEVICE)
                            {
                                STDFU_Close(&hDevice);
                                return true;
                            }

                            STDFU_Clrstatus(&hDevice);
                            STDFU_Getstatus(&hDevice, &dfuStatus);
                        }
                    }
                    // True after a successful open, whatever the selection or the status waits
                    // returned.
                    STDFU_Close(&hDevice);
                    LogUpgradeProgress("SendDFUCmd Done");
                    return true;
                }
                else
                {
                    LogUpgradeProgress("FAILED TO OPEN DEVICE in SendDFUCmd");
                    return false;
                }
            }
        }

        public void DeviceSlavesNum(int num)
        {
            dfuSlaves.DeviceSlavesNum = num;
        }

        void SendCmdDeviceConfigSlavesNumber()
        {
            // Sends the scan slave count held by dfuSlaves; GetDFUDeviceName calls this for named
            // Rev21 devices.
            SendDFUCmd(CMD_SETSLAVESNUM, dfuSlaves.SlavesNumForScan);
        }
    }
    #endregion
}
