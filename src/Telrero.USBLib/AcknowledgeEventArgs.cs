/*
 * Event payload carrying an acknowledgement's id, its AcknowledgeState and optional response
 * bytes; the parameterless constructor gives id 0, Idle state and null data.
 */
using System;

namespace Telrero.USBLib
{
    public class AcknowledgeEventArgs : EventArgs
    {

        public AcknowledgeState State;

        public int Id;

        public byte[] Data;

        public AcknowledgeEventArgs(int id, AcknowledgeState state, byte[] data = null)
        {
            Id = id;

            State = state;

            Data = data;
        }

        public AcknowledgeEventArgs()
        {
            Id = 0;

            State = AcknowledgeState.Idle;

            Data = null;
        }
    }
}
