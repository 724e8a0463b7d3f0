/*
 * Event payload passing a single Configuration reference, stored as given, to subscribers.
 */
using Telrero.USBLib;
using System;

namespace Telrero.USBLib
{
    public class SensorRevisionChangedEventArgs : EventArgs
    {

        public Configuration Configuration;

        public SensorRevisionChangedEventArgs(Configuration configuration)
        {

            this.Configuration = configuration;

        }
    }

}
