/*
 * Event payload pairing a Configuration reference with a boolean status, both stored exactly as
 * passed.
 */
using System;

namespace Telrero.USBLib
{

    public class CalibrationStatusEventArgs : EventArgs
    {

        public Configuration Configuration;
        public bool Status;

        public CalibrationStatusEventArgs(Configuration conf, bool status)
        {

            this.Configuration = conf;
            Status = status;

        }
    }
}
