/*
 * Gives the byte length of an InputReport. Each case and the default all return 64, so every
 * value, named or not, yields 64 without throwing.
 */
namespace Telrero.USBLib
{
    public static class InputReportExtensions
    {

        public static byte GetLength(this InputReport report)
        {

            switch (report)
            {

                case InputReport.SetupData:
                    {
                        return 64;
                    }

                case InputReport.CameraData:
                    {
                        return 64;
                    }

                case InputReport.TouchData:
                    {
                        return 64;
                    }

                // Unlike the feature report mappings, unknown values land here instead of
                // throwing.
                default:
                    {
                        return 64;
                    }
            }


        }

    }
}
