/*
 * Event payload holding a single Camera reference, stored as passed to the constructor.
 */
using Telrero.USBLib;
using System;

namespace Telrero.USBLib
{

    public class CameraSetupChangedEventArgs : EventArgs
    {

        public Camera Camera;

        public CameraSetupChangedEventArgs(Camera camera)
        {

            this.Camera = camera;

        }
    }
}
