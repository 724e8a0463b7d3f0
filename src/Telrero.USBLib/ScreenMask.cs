/*
 * An immutable value holding four edge mask amounts as doubles and a touch confidence byte, set
 * once by the constructor and read through get-only properties. Because it is a struct,
 * default(ScreenMask) has every member at zero and copies are independent.
 */
namespace Telrero.USBLib
{
    public struct ScreenMask
    {

        readonly double topMask;
        readonly double leftMask;
        readonly double bottomMask;
        readonly double rightMask;
        readonly byte touchConfidence;

        /// <summary>
        /// Arguments are stored as given, with no range or ordering checks.
        /// </summary>
        public ScreenMask(double topMask, double leftMask, double bottomMask, double rightMask, 
            byte touchConfidence)
        {
            this.topMask = topMask;
            this.leftMask = leftMask;
            this.bottomMask = bottomMask;
            this.rightMask = rightMask;
            this.touchConfidence = touchConfidence;
        }

        public double TopMask
        {
            get { return topMask; }
        }

        public double LeftMask
        {
            get { return leftMask; }
        }

        public double BottomMask
        {
            get { return bottomMask; }
        }

        public double RightMask
        {
            get { return rightMask; }
        }

        public byte TouchConfidence
        {
            get { return touchConfidence; }
        }

    }
}
