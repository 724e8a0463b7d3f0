/*
 * A type with no state, holding only a parameterless constructor; Configuration keeps a list of
 * these.
 */
namespace Telrero.USBLib
{
    public class LedBar
    {
        public LedBar()
        {
        }
    }
}
