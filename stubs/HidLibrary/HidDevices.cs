// Stand-in for HidLibrary's HidDevices: enumerates the simulated controller instead of the system's HID devices.
using System.Collections.Generic;

namespace HidLibrary
{
    public static class HidDevices
    {
        /// <summary>
        /// The controller plugged in; null or removed means no device is present.
        /// </summary>
        public static SimulatedController Controller { get; set; } = new SimulatedController();

        public static IEnumerable<HidDevice> Enumerate(int vendorId, int usage, int usagePage, int productId)
        {
            SimulatedController controller = Controller;
            if (controller != null && controller.Present && controller.VendorId == vendorId && controller.ProductId == productId
                && controller.Usage == usage && controller.UsagePage == usagePage)
            {
                yield return new HidDevice(controller);
            }
        }
    }
}
