/*
 * Managed copies of the Win32 GESTURECONFIG and TOUCHINPUT structures, with fields kept in the
 * native order because C# structs default to sequential layout.
 */
using System;

namespace MTDiagnosticTool
{
    public struct GESTURECONFIG
    {
        public uint dwID;
        public uint dwWant;
        public uint dwBlock;
    }

    public struct TOUCHINPUT
    {
        public int x;
        public int y;
        public IntPtr hSource;
        public int dwID;
        public int dwFlags;
        public int dwMask;
        public int dwTime;
        public IntPtr dwExtraInfo;
        public int cxContact;
        public int cyContact;
    }
}
