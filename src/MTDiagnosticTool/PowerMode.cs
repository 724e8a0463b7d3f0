/*
 * Wraps a mutable DevicePowerMode value and exposes its description string.
 */
using Telrero.USBLib;
namespace MTDiagnosticTool
{
    public class PowerMode
    {
        private DevicePowerMode mode;
        public PowerMode(DevicePowerMode dpm) { mode = dpm; }
        public DevicePowerMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
            }
        }
        public string Description
        {
            get
            {
                // Computed on each read from the current mode, so it follows any later change to
                // Mode.
                return mode.GetDescription();
            }
            
        }
    }
}
