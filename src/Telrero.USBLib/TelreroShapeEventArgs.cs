/*
 * Event payload carrying one ShadowSenseShape reference, exactly as passed to the constructor.
 */
using System;

namespace Telrero.USBLib
{

    public class TelreroShapeEventArgs : EventArgs
    {

        public ShadowSenseShape Shape;

        public TelreroShapeEventArgs(ShadowSenseShape shape)
        {

            Shape = shape;

        }
    }
}
