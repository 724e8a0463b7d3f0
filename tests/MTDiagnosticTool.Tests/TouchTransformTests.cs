/*
 * Builds a perspective transform from four touched corners to the corners of a 15-to-85 margin
 * square. It checks that the transform maps each touched corner onto its target. It then loads the
 * 3x3 matrix into SettingsModel and checks that UpdateTransformScreen gives the touched corners
 * back in percent.
 */
using System.Drawing;
using MTDiagnosticTool;
using MTDiagnosticTool.Helpers;
using Xunit;

namespace MTDiagnosticTool.Tests
{
    public class TouchTransformTests
    {
        /// <summary>
        /// Calibration: the matrix that maps the four touched corners onto the screen's margin
        /// corners, loaded into the settings, gives back the touched corners as margin points.
        /// </summary>
        [Fact]
        public void CalibrationMatrixMapsTheTouchedCornersBack()
        {
            PointF[] touched = { new PointF(0.10f, 0.08f), new PointF(0.93f, 0.06f), new PointF(0.90f, 0.97f), new PointF(0.04f, 0.92f) };
            PointF[] screen = { new PointF(0.15f, 0.15f), new PointF(0.85f, 0.15f), new PointF(0.85f, 0.85f), new PointF(0.15f, 0.85f) };
            float[,] m = new float[3, 3];
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(touched, screen);
            transform.copyMatrix(m);

            // Cloned so that transformPoints, which takes the array by ref, leaves touched as it
            // was; PointF is a struct, so the clone holds copies.
            PointF[] mapped = (PointF[])touched.Clone();
            transform.transformPoints(ref mapped);
            for (int i = 0; i < 4; i++)
            {
                Assert.Equal(screen[i].X, mapped[i].X, 4);
                Assert.Equal(screen[i].Y, mapped[i].Y, 4);
            }

            // Row-major: m[r, c] goes into M(r+1)(c+1).
            SettingsModel settings = new SettingsModel
            {
                M11 = m[0, 0], M12 = m[0, 1], M13 = m[0, 2],
                M21 = m[1, 0], M22 = m[1, 1], M23 = m[1, 2],
                M31 = m[2, 0], M32 = m[2, 1], M33 = m[2, 2]
            };
            settings.UpdateTransformScreen();

            // The touched corners come back times 100: 0.10 gives 10.0, 0.06 gives 6.0, 0.90 gives
            // 90.0 and 0.92 gives 92.0, each checked to two decimals.
            Assert.Equal(10.0, settings.PointCornerLTX, 2);
            Assert.Equal(6.0, settings.PointCornerRTY, 2);
            Assert.Equal(90.0, settings.PointCornerRBX, 2);
            Assert.Equal(92.0, settings.PointCornerLBY, 2);
        }
    }
}
