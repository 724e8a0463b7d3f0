using System;
using System.Threading.Tasks;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Helpers shared by the view models: timed waits and the conversions between the device's
    /// 16-bit screen mask values and percentages.
    /// </summary>
    public static partial class Utility
    {
        /// <summary>
        /// Full scale of a 16-bit mask value, which stands for 100 %.
        /// </summary>
        public const int MAX_UINT16 = 65535;

        /// <summary>
        /// Waits for task, but no longer than millisecondsTimeout; the caller checks the task's
        /// status afterwards.
        /// </summary>
        public static async Task TimeoutAfter(Task task, int millisecondsTimeout)
        {
            if (task == await Task.WhenAny(task, Task.Delay(millisecondsTimeout)))
            {
                await task;
            }
        }

        /// <summary>
        /// A little-endian 16-bit mask value as a percentage rounded to 2 places, for example
        /// 0x00, 0x80 gives 50.0.
        /// </summary>
        public static double DataToScreenMask(byte lo, byte hi)
        {
            return Math.Round(((hi << 8) + lo) * 100.0 / MAX_UINT16, 2);
        }

        /// <summary>
        /// Low byte of a percentage mapped onto the 16-bit range, the inverse of DataToScreenMask.
        /// </summary>
        public static byte ScreenMaskToDataLo(double mask)
        {
            return (byte)((int)((mask / 100.0) * MAX_UINT16) & 0xff);
        }

        public static byte ScreenMaskToDataHi(double mask)
        {
            return (byte)((int)((mask / 100.0) * MAX_UINT16) >> 8);
        }

        /// <summary>
        /// length bytes of data from index on, cut short at the end of data.
        /// </summary>
        public static byte[] SubArray(byte[] data, int index, int length)
        {
            byte[] result = new byte[Math.Max(0, Math.Min(length, data.Length - index))];
            Array.Copy(data, index, result, 0, result.Length);
            return result;
        }
    }
}
