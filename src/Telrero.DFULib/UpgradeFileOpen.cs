using System.Runtime.InteropServices;

namespace Telrero.DFULib;

public partial class UpgradeFile
{
    /// <summary>
    /// Opens the DFU file named by FileName and reads its alternate 0 image: target name (a
    /// "-SLAVE" name marks a slave file), data size and start address. The version comes from the
    /// file suffix bcdDevice, major in the high byte and minor in the low byte, as the device
    /// reports its own. Status becomes Opened, or FileError when the file or image can't be read.
    /// </summary>
    private unsafe void OpenFile()
    {
        uint hFile, hImage;
        ushort vid, pid, bcd;
        byte nbImages, alternate;
        bool found = false;

        targetname = "";
        slave = false;
        dataSize = 0;
        startAddress = 0;
        versionMajor = 0;
        versionMinor = 0;
        VersionNumber = 0;

        if (STDFUFILES_OpenExistingDFUFile(filename, &hFile, &vid, &pid, &bcd, &nbImages) != STDFUFILES_NOERROR)
        {
            Status = FileStatus.FileError;
            return;
        }
        for (byte rank = 0; rank < nbImages && !found; rank++)
        {
            if (STDFUFILES_ReadImageFromDFUFile(hFile, rank, &hImage) != STDFUFILES_NOERROR)
            {
                continue;
            }
            if (STDFUFILES_GetImageAlternate(hImage, &alternate) == STDFUFILES_NOERROR && alternate == 0)
            {
                byte* name = stackalloc byte[256];
                DFUIMAGEELEMENT element = new DFUIMAGEELEMENT();
                if (STDFUFILES_GetImageName(hImage, name) == STDFUFILES_NOERROR)
                {
                    targetname = Marshal.PtrToStringAnsi((System.IntPtr)name);
                }
                if (STDFUFILES_GetImageElement(hImage, 0, &element) == STDFUFILES_NOERROR)
                {
                    startAddress = element.dwAddress;
                }
                dataSize = STDFUFILES_GetImageSize(hImage);
                found = true;
            }
            STDFUFILES_DestroyImage(&hImage);
        }
        STDFUFILES_CloseDFUFile(hFile);

        if (!found)
        {
            Status = FileStatus.FileError;
            return;
        }
        slave = targetname.Contains("-SLAVE");
        versionMajor = (uint)(bcd >> 8);
        versionMinor = (uint)(bcd & 0xFF);
        VersionNumber = versionMajor * 100 + versionMinor;
        Status = FileStatus.Opened;
    }
}
