/*
 * Turns a DevicePowerMode into display text for Active, Idle and Sleep. Every other value gets
 * "Unknown mode", including NotAvailable and unnamed bytes cast to the enum, so this never throws.
 */
namespace Telrero.USBLib
{
    public static class PowerModeExtensions
    {

        public static string GetDescription(this DevicePowerMode mode)
        {

            switch (mode)
            {

                case DevicePowerMode.Active:
                    {
                        return "Power is in active mode";
                    }

                case DevicePowerMode.Idle:
                    {
                        return "Device is operating in idle mode";
                    }

                case DevicePowerMode.Sleep:
                    {
                        return "Device is in hibernation mode";
                    }

                default:
                    {
                        return "Unknown mode";
                    }
            }

        }

    }
}
