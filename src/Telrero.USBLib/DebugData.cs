/*
 * Record of a 64-byte buffer and a timestamp; only buff is a DataMember, so time is left out of
 * data-contract serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Telrero.USBLib
{
    [DataContract]
    public class DebugData
    {
        [DataMember]
        public byte[] buff;

        public DateTime time;

        public DebugData()
        {
            buff = new byte[64];

        }

    }
}
