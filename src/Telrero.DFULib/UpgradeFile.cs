using System.Runtime.InteropServices;

namespace Telrero.DFULib;

/// <summary>
/// Upgrade File override class.
/// Adds some variables and structures to the Upgrade File class defined in the STDFU Files lib.
/// </summary>
public partial class UpgradeFile
{
    /// <summary>
    /// Error codes are built as this base plus a small index, so every failure code sits in a range
    /// separate from STDFUFILES_NOERROR.
    /// </summary>
    internal const uint STDFUFILES_ERROR_OFFSET = 0x12346000;
    /// <summary>
    /// A start address equal to this value makes DFU2File report true.
    /// </summary>
    internal const uint DFU2FILE_ADDRESS_OFFSET = 0x08020000;

    //* Error Codes */
    /* ------------ */
    internal const uint STDFUFILES_NOERROR = 0x12340000; /* !< no error occured during file management            */
    internal const uint STDFUFILES_BADSUFFIX = (STDFUFILES_ERROR_OFFSET + 0x02); /* !< bad file suffix  */
    internal const uint STDFUFILES_UNABLETOOPENFILE = (STDFUFILES_ERROR_OFFSET + 0x03);	/* !< unable to open file  */
    internal const uint STDFUFILES_UNABLETOOPENTEMPFILE = (STDFUFILES_ERROR_OFFSET + 0x04);	/* !< unable to open temporary file  */
    internal const uint STDFUFILES_BADFORMAT = (STDFUFILES_ERROR_OFFSET + 0x05);	/* !< unrecognized file format  */
    internal const uint STDFUFILES_BADADDRESSRANGE = (STDFUFILES_ERROR_OFFSET + 0x06); /* !< address out of range  */
    internal const uint STDFUFILES_BADPARAMETER = (STDFUFILES_ERROR_OFFSET + 0x08);	/* !< bad parameter given to STM32 lib  */
    internal const uint STDFUFILES_UNEXPECTEDERROR = (STDFUFILES_ERROR_OFFSET + 0x0A);	/* !< unexpected error occured  */
    internal const uint STDFUFILES_FILEGENERALERROR = (STDFUFILES_ERROR_OFFSET + 0x0D); /* !< general error during file management */

    uint versionNumber = 0;
    uint versionMajor = 0;
    uint versionMinor = 0;
    string versionNumberString = null;
    FileStatus status = FileStatus.Empty;
    uint image = 0;
    /// <summary>
    /// Handle of a filtered duplicate of the source image, compared against the device read-back in
    /// VerifyImages; zero means none is held.
    /// </summary>
    uint bufferedimage = 0; // used to verify image
    bool transferoptimized = false;
    public uint NbAlternates = 0;
    uint dataSize = 0;
    uint startAddress = 0;
    bool slave = false;
    string targetname = "";
    string filename = "";
    string filestatus = "Empty";
    /// <summary>
    /// Shared with clones and passed to every filter call, so it must stay valid while any copy
    /// prepares images.
    /// </summary>
    public unsafe MAPPING* pMapping = null;

    /// <summary>
    /// Structure defining DFU Image element format (address , length , data)
    /// </summary>
    public struct DFUIMAGEELEMENT
    {
        public uint dwAddress;  // address where first data byte should be written
        public uint dwDataLength;  // length of the element data bytes
        public unsafe byte* Data;  // pointer to the element data bytes
    }

    /// <summary>
    /// Structure defining a mapping sector used to describe 
    /// the memory layout of a choosen device
    /// </summary>
    public struct MAPPINGSECTOR
    {
        public uint dwStartAddress;	  // Beginning address of the sector
        public uint dwAliasedAddress;  // Start address of the corresponding sector in another alternate
		                               // (or in the same one) to read or write to the same 'absolute' address
        public uint dwSectorIndex;	  // Number of the sector
        public uint dwSectorSize;	  // Total size of the sector.
        public byte bSectorType;       // Config word that refines the sector behaviour at erase and write operations. Not available in DFU1.0 operation device mode. */
	                               /* Not available in DFU1.1 for the moment. */
        public bool UseForOperation;    // boolean specifying if default operation is active in this sector or not */
    }

    /// <summary>
    /// Structure defining an alternate mapping (set of mapping sectors)
    /// </summary>
    public struct MAPPING
    {
        public byte nAlternate;	            // Number of the alternate
        public unsafe byte* Name;	            // Pointer to a string describing the Alternate
        public uint NbSectors;			    // Number of sectors defined in pSectors array
        public unsafe MAPPINGSECTOR* pSectors;	// Sectors structures array
    }

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_OpenExistingDFUFile([MarshalAs(UnmanagedType.LPStr)] string pPathFile, uint* phFile, //HANDLE *phFile,
                                                 ushort* pVid, ushort* pPid, ushort* pBcd,
                                                 byte* pNbImages);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_CreateNewDFUFile([MarshalAs(UnmanagedType.LPStr)] string pPathFile, uint* phFile, //HANDLE *phFile,
                                                ushort Vid, ushort Pid, ushort Bcd);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_CloseDFUFile(//HANDLE hFile);
                                                 uint hFile);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_ReadImageFromDFUFile(//HANDLE hFile, BYTE Rank, HANDLE *pImage);
                                                uint hFile, int Rank, uint* pImage);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_CreateImage(uint* pHandle,// HANDLE *pHandle, 
                                              byte nAlternate);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_DuplicateImage(uint HandleSrc,// HANDLE HandleSrc, 
                                              uint* pHandleDst);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_CreateImageFromMapping(uint* pHandle,// HANDLE *pHandle, 
                                                  MAPPING* pMapping);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_FilterImageForOperation(uint Handle,// HANDLE Handle,
                                                  MAPPING* pMapping,//MAPPING *pMapping,
                                                  uint Operation,// _OPERATION_ Operation,
                                                  bool bTruncateLeadFFForUpgrade);

    [DllImport("STDFUFiles.dll")]
    public static extern uint STDFUFILES_DestroyImageElement(uint Handle,// HANDLE Handle,
                                              ushort dwRank);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_DestroyImage(uint* pHandle);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_GetImageAlternate(uint Handle,
                                                byte* pAlternate);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_GetImageNbElement(uint Handle,
                                                uint* pNbElements);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_GetImageName(uint Handle, byte* Name);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_SetImageName(uint Handle, string Name);

    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_GetImageVersion(uint Handle, ushort* pVersion); // *!< 2 bytes arranged as BCD-32 */
                                                                                         /* !< High byte is for major version  */
                                                                                         /* !< Low byte is for minor version  */
    [DllImport("STDFUFiles.dll")]
    public static extern unsafe uint STDFUFILES_GetImageElement(uint Handle, uint dwRank, DFUIMAGEELEMENT* pElement);

	[DllImport("STDFUFiles.dll")]
	public static extern uint STDFUFILES_GetImageSize(uint Image);


#pragma warning disable S3358 // Ternary operators should not be nested
    /// <summary>
    /// Upgrade file target name.
    /// </summary>
    public string TargetName
    {
        get { return targetname; }
        set { targetname = value; }
    }

    /// <summary>
    /// Upgrade file name including the path.
    /// </summary>
    public string FileName
    {
        get { return filename; }
        set
        {
            filename = value;
            // Setting the name opens the file at once, so the assignment triggers file I/O and
            // status changes.
            OpenFile();
        }
    }

    /// <summary>
    /// Upgrade File status.
    /// </summary>
    public string FileStatusString
    {
        get { return filestatus; }
        set { filestatus = value; }
    }

    /// <summary>
    /// Version number of the major axis.
    /// </summary>
    public uint VersionMajor
    {
        get { return versionMajor; }
        // Read-only in practice: the setter ignores the value.
        set { return; }
    }

    /// <summary>
    /// Version number of the minor axis.
    /// </summary>
    public uint VersionMinor
    {
        get { return versionMinor; }
        set { return; }
    }

    /// <summary>
    /// Upgrade file version number.
    /// The hi-byte of the WORD is the major version number. The lo-byte is the minor version number.
    /// </summary>
    public uint VersionNumber
    {
        get { return versionNumber; }
        set
        {
            versionNumber = value;
            // Despite the summary, the split is decimal, not by byte: 123 gives major 1, minor 23
            // and the string " 01.23".
            versionMajor = versionNumber / 100;
            versionMinor = versionNumber % 100;
            // The leading space is part of the displayed string.
            versionNumberString = string.Format(" {0:D2}.{1:D2}", versionMajor, versionMinor);
        }
    }

    /// <summary>
    /// Version number as a string.
    /// </summary>
    public string VersionNumberString
    {
        get { return versionNumberString; }
        set { return; }
    }

    public bool Slave
    {
        get { return slave; }
        set { return; }
    }

    public bool Opened
    {
        // Relies on the FileStatus order: DeviceError and every later state count as opened, while
        // Empty and FileError do not.
        get { return status >= FileStatus.DeviceError; }
        set { return; }
    }

    /// <summary>
    /// Also stores the text in filestatus, so the cached string always matches the last status set
    /// through Status.
    /// </summary>
    private string GetFileStatusString()
    {
        if (Status == FileStatus.Empty)
        {
            filestatus = "Empty";
        }
        else if (Status == FileStatus.FileError)
        {
            filestatus = "Error : Bad upgrade file";
        }
        else if (Status == FileStatus.DeviceError)
        {
            filestatus = "Error : Can not be in DFU Mode.  Reboot device";
        }
        else if (Status == FileStatus.Opened)
        {
            filestatus = "Opened";
        }
        else if (Status == FileStatus.Different)
        {
            filestatus = "Error : Target name is different than device name";
        }
        else if (Status == FileStatus.Older)
        {
            filestatus = "Warning : File revision is older than device revision";
        }
        else if (Status == FileStatus.Correct)
        {
            filestatus = "Upgrade file OK";
        }
        else if (Status == FileStatus.CorrectSlave)
        {
            filestatus = "Slave upgrade file OK";
        }
        else
        {
            filestatus = "Unknown ";
        }
        return filestatus;
    }

    public FileStatus Status
    {
        get { return status; }
        // Assigning the backing field directly, as the constructors and Clone do, leaves
        // FileStatusString unchanged.
        set { status = value; FileStatusString = GetFileStatusString(); }
    }

    public uint DataSize
    {
        get { return dataSize; }
        set { dataSize = value; }
    }

    public uint StartAddress
    {
        get { return startAddress; }
        set { startAddress = value; }
    }

    public bool DFU2File
    {
        // True only when the start address equals DFU2FILE_ADDRESS_OFFSET exactly.
        get { return startAddress == DFU2FILE_ADDRESS_OFFSET ? true : false; }
        set { return; }
    }

    public uint Image
    {
        get { return image; }
        set { image = value; }
    }

    public uint BufferedImage
    {
        get { return bufferedimage; }
        set { bufferedimage = value; }
    }

#pragma warning restore S3358 // Ternary operators should not be nested

    public unsafe UpgradeFile()
    {
        status = FileStatus.Empty;
    }

    /// <summary>
    /// Class constructor.
    /// </summary>
    /// <param name="filename">The upgrade file name.</param>
    public unsafe UpgradeFile(string filename)
    {
        status = FileStatus.Empty;
        // Goes through the property so the file is opened during construction.
        FileName = filename;
    }

    /// <summary>
    /// Mapping object.
    /// </summary>
    public unsafe void* PMapping
    {
        get { return pMapping; }
        // Stores the raw pointer without copying; the caller keeps ownership of the mapping
        // memory.
        set { pMapping = (MAPPING*)value; }
    }

    /// <summary>
    /// Make a deep copy of the upgrade file.
    /// All strings are copied and the mapping is linked.
    /// </summary>
    /// <returns>The new copy.</returns>
    public unsafe UpgradeFile Clone()
    {
        // Image handles and the mapping pointer are copied as values, so both objects refer to the
        // same native image and mapping; destroying one's image invalidates the other's.
        return new UpgradeFile()
        {
            targetname = this.targetname,
            filename = this.filename,
            filestatus = this.filestatus,

            versionNumber = this.versionNumber,
            versionMajor = this.versionMajor,
            versionMinor = this.versionMinor,
            versionNumberString = this.versionNumberString,
            status = this.status,
            image = this.image,
            bufferedimage = this.bufferedimage,
            transferoptimized = this.transferoptimized,
            pMapping = this.pMapping,
            NbAlternates = this.NbAlternates,
            dataSize = this.dataSize,
            startAddress = this.startAddress,
            slave = this.slave,
        };
    }

    /// <summary>
    /// Get the upgrade image using the device mapping structure.
    /// </summary>
    /// <param name="opcode">The operation transfer type.</param>
    /// <returns>True if an image for alternate 0 was found and filtered.</returns>
    public unsafe bool PrepareImageForOperation(uint opcode)
    {
        bool imageFound = false;
        byte NbImages;
        uint ImageFile;
        if (STDFUFILES_OpenExistingDFUFile(filename, &ImageFile,
            null, null, null, &NbImages) == STDFUFILES_NOERROR) {
            // Images are read by rank, and only the one whose alternate is 0 is kept.
            for (byte Alternate = 0; Alternate < NbImages; Alternate++) {
                uint ImageRead;
                if (STDFUFILES_ReadImageFromDFUFile(ImageFile, Alternate,
                   &ImageRead) == STDFUFILES_NOERROR) {
                    byte nAlternate;
                    if (STDFUFILES_GetImageAlternate(ImageRead, &nAlternate) == STDFUFILES_NOERROR
                        && nAlternate == 0) { //* use alternate 0 only */
                        image = ImageRead;
                        imageFound = true;
                        break;
                    }
                    // Images not for alternate 0 are freed here; the kept one skips this through
                    // the break.
                    STDFUFILES_DestroyImage(&ImageRead);
                }
            }
            // Closing the file does not release the image already read from it, so the handle
            // stays usable below.
            STDFUFILES_CloseDFUFile(ImageFile);
            if (imageFound == false) return false;
			// The duplicate is made before any filtering so that both copies start from the same
			// unfiltered data.
			fixed (uint* pbufferedimage = &bufferedimage) {
				STDFUFILES_DuplicateImage(image, pbufferedimage);
				// Both copies are filtered the same way, which lets VerifyImages compare element
				// by element with matching ranks.
				STDFUFILES_FilterImageForOperation(bufferedimage, pMapping, opcode,
												   transferoptimized);
				STDFUFILES_FilterImageForOperation(image, pMapping, opcode,
												   transferoptimized);
			}
		}
        return imageFound;
    }

    /// <summary>
    /// Get the upgrade image using the device mapping structure but the default operation is not read from the upgrade file.
    /// Used for device return mode.
    /// </summary>
    /// <param name="opcode">The operation transfer type.</param>
    /// <param name="name">The host file name.</param>
    /// <returns></returns>
    public unsafe bool PrepareImageForReturn(uint opcode, string name)
    {
        uint hImage;
        bool returnvalue = false;
        // Builds an empty image laid out from the device mapping instead of reading one from a
        // file, for data read back from the device.
        if (STDFUFILES_CreateImageFromMapping(&hImage, pMapping) == STDFUFILES_NOERROR) {
            if (STDFUFILES_SetImageName(hImage, name) == STDFUFILES_NOERROR) {
                if (STDFUFILES_FilterImageForOperation(hImage, pMapping, opcode, false) == STDFUFILES_NOERROR) {
                    returnvalue = true;
                    // Set only on full success; on any failure the created handle is not stored in
                    // Image.
                    Image = hImage;
                };
            }
            // A created image that could not be named or filtered is released here.
            if (!returnvalue) STDFUFILES_DestroyImage(&hImage);
        }
        return returnvalue;
    }

    /// <summary>
    /// Create a new DFU image file.
    /// </summary>
    /// <param name="upFileName">The name used when the image is written to the file header.</param>
    /// <param name="Vid">The USB Vendor ID saved in the file header.</param>
    /// <param name="Pid">The USB Product ID saved in the file header.</param>
    /// <param name="Bcd">The device revision saved in the file header.</param>
    /// <returns></returns>
    public unsafe uint CreateNewFile(string upFileName,
                   ushort Vid, ushort Pid, ushort Bcd)
    { // returns STDFU error code

        uint hFile;
        // The new file is closed at once, so only the status code reaches the caller.
        uint result = STDFUFILES_CreateNewDFUFile(upFileName, &hFile, Vid, Pid, Bcd);
        if (result == STDFUFILES_NOERROR) STDFUFILES_CloseDFUFile(hFile);
        return result;

    }

    /// <summary>
    /// Verify the source image to the image read from the device.
    /// </summary>
	/// <param name="imageread">The image read from the device.</param>
	/// <returns>True if the images match.</returns>
	public unsafe bool VerifyImages(uint imageread)
    {
        // Elements are compared in rank order, so both images must have the same element count and
        // order.
        DFUIMAGEELEMENT ElementRead = new(), BufferedElement = new();
        bool error = false, good = true;
        uint e, i, nbElements;
        if (STDFUFILES_GetImageNbElement(imageread,
           &nbElements) == STDFUFILES_NOERROR) {
            for (e = 0; e < nbElements; e++) {
                ElementRead.Data = null;
                BufferedElement.Data = null;
                // The first calls fetch only the lengths, and the second ones fill buffers sized
                // from them.
                if (STDFUFILES_GetImageElement(imageread, e, &ElementRead) == STDFUFILES_NOERROR
                    && STDFUFILES_GetImageElement(BufferedImage, e, &BufferedElement) == STDFUFILES_NOERROR
                    && BufferedElement.dwDataLength == ElementRead.dwDataLength) {
                    // Both buffers use the read-back length, which the source element was checked
                    // to share.
                    byte[] readData = new byte[ElementRead.dwDataLength];
                    byte[] bufferedData = new byte[ElementRead.dwDataLength];
                    // The buffers are pinned only inside this block, so the Data pointers become
                    // invalid after it ends.
                    fixed (byte* pReadData = readData, pBufferedData = bufferedData) {
                        ElementRead.Data = pReadData;
                        BufferedElement.Data = pBufferedData;
                        if (STDFUFILES_GetImageElement(imageread, e, &ElementRead) == STDFUFILES_NOERROR) {
                            if (STDFUFILES_GetImageElement(BufferedImage,
                                                    e,
                                                    &BufferedElement) == STDFUFILES_NOERROR) {
                                for (i = 0; i < ElementRead.dwDataLength; i++) {
                                    if (BufferedElement.Data[i] != ElementRead.Data[i]) {
                                        error = true;
                                        good = false;
                                        // These formatted strings are built and then discarded.
                                        string.Format("Verify FAILED , src len = {0:X} , read len = {1:X}", BufferedElement.dwDataLength, ElementRead.dwDataLength);
                                        string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i, BufferedElement.Data[i], ElementRead.Data[i]);
                                        // Extra bytes are formatted only when five more fit within
                                        // the element.
                                        if (i + 5 < ElementRead.dwDataLength) {
                                            string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i + 1, BufferedElement.Data[i + 1], ElementRead.Data[i + 1]);
                                            string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i + 2, BufferedElement.Data[i + 2], ElementRead.Data[i + 2]);
                                            string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i + 3, BufferedElement.Data[i + 3], ElementRead.Data[i + 3]);
                                            string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i + 4, BufferedElement.Data[i + 4], ElementRead.Data[i + 4]);
                                            string.Format("Data index = {0} , src = {1:X2} , read = {2:X2}", i + 5, BufferedElement.Data[i + 5], ElementRead.Data[i + 5]);
                                        }

                                        // Stops at the first mismatching byte of the element.
                                        break;
                                    }
                                }
                            } else {
                                good = false;
                                break;
                            }
                        } else {
                            good = false;
                            break;
                        }
                    }
                } else {
                    good = false;
                    break;
                }
                if (error == true) {
                    break;
                }; //* verify failed , leave loop */
            }
        } else good = false;
        // The buffered image is always freed, even on failure, so VerifyImages needs a fresh
        // PrepareImageForOperation before it can run again.
        DestroyBufferedImage();
        return good;
    }

    /// <summary>
    /// Destroy the image that was created in VerifyImages.
    /// </summary>
    public unsafe void DestroyBufferedImage()
    {
        // Zero marks no held image, so a second call does nothing.
        if (bufferedimage > 0) {
			fixed (uint* pBufferedimage = &bufferedimage) {
				STDFUFILES_DestroyImage(pBufferedimage);
				bufferedimage = 0;
			}
		}
    }

    public unsafe void DestroyImage(uint the_image)
    {
        // Passes the address of the local copy, so any handle reset by the library does not reach
        // the caller.
        if (the_image > 0) STDFUFILES_DestroyImage(&the_image);
    }

}
