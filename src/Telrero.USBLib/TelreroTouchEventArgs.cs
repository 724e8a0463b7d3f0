/*
 * Event payload that gives subscribers a single Touch reference, stored as passed to the
 * constructor.
 */
using Telrero.USBLib;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Telrero.USBLib
{
    public class TelreroTouchEventArgs : EventArgs
    {

        public Touch Touch;

        public TelreroTouchEventArgs(Touch touch)
        {

            this.Touch = touch;
        }

    }
}
