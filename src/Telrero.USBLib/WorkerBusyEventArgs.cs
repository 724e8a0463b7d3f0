/*
 * Event payload carrying a single busy flag set by the constructor.
 */
using System;

namespace Telrero.USBLib
{
    public class WorkerBusyEventArgs : EventArgs 
    {

        public bool Busy;

        public WorkerBusyEventArgs(bool busy)
        {
            Busy = busy;
        }
    }
}
