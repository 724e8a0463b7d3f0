/*
 * Event payload whose constructor sets the Configuration reference; Id stays 0 unless a caller
 * assigns it after construction.
 */
using Telrero.USBLib;
using System;

namespace Telrero.USBLib
{

    public class SetupChangedEventArgs : EventArgs
    {

        public Configuration Configuration;

        public int Id;

        public SetupChangedEventArgs(Configuration configuration)
        {

            this.Configuration = configuration;

        }
    }
}
