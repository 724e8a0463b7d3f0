/*
 * Event payload carrying a width and height as plain ints, stored without range checks.
 */
using System;

namespace Telrero.USBLib
{
    public class PhysicalSizeChangedEventArgs : EventArgs
    {

        public int Width;
        public int Height;

        public PhysicalSizeChangedEventArgs(int width, int height)
        {
            Width = width;
            Height = height;
        }

    }
}
