using System;
using Microsoft.Win32;

namespace MTDiagnosticTool
{
    /// <summary>
    /// The physical size of the display in millimetres, from the EDID block Windows keeps for
    /// each monitor under the DISPLAY enumerator. HasSettings is false when no EDID gives a size.
    /// </summary>
    public static class EdidHelper
    {
        private const string DISPLAY_KEY = @"SYSTEM\CurrentControlSet\Enum\DISPLAY";

        static EdidHelper()
        {
            try
            {
                using (RegistryKey display = Registry.LocalMachine.OpenSubKey(DISPLAY_KEY))
                {
                    if (display == null)
                    {
                        return;
                    }
                    foreach (string model in display.GetSubKeyNames())
                    {
                        using (RegistryKey modelKey = display.OpenSubKey(model))
                        {
                            foreach (string instance in modelKey.GetSubKeyNames())
                            {
                                using (RegistryKey parameters = modelKey.OpenSubKey(instance + @"\Device Parameters"))
                                {
                                    byte[] edid = parameters == null ? null : parameters.GetValue("EDID") as byte[];
                                    if (edid != null && edid.Length >= 69 && ReadSize(edid))
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                HasSettings = false;
            }
        }

        /// <summary>
        /// Reads the image size of the first detailed timing descriptor: bytes 66 and 67 hold the
        /// low eight bits of width and height, byte 68 their high four bits.
        /// </summary>
        private static bool ReadSize(byte[] edid)
        {
            int width = edid[66] | ((edid[68] & 0xF0) << 4);
            int height = edid[67] | ((edid[68] & 0x0F) << 8);
            if (width > 0 && height > 0)
            {
                PhysicalWidth = width;
                PhysicalHeight = height;
                HasSettings = true;
            }
            return HasSettings;
        }

        public static bool HasSettings { get; private set; }

        public static double PhysicalWidth { get; private set; }

        public static double PhysicalHeight { get; private set; }
    }
}
