/*
 * Computes and applies a perspective mapping from touch calibration corners to screen corners. The
 * screen quad starts as the unit square inset by the margin on every side. Calibration corners
 * arrive as percentages and are divided by 100. Both quads then go to
 * PerspectiveTransform.quadrilateralToQuadrilateral. Each resolve or reset copies the resulting
 * coefficients into Matrix and keeps the transform in pTransform, which TransformPoint and
 * TransformPoints apply. Corners are ordered top-left, top-right, bottom-right, bottom-left.
 * GetTransformPointsInverse works only on coefficients passed in. CheckMatrixIdentity compares
 * passed coefficients against a baseline built from the current screen quad.
 */
using System;
using System.Drawing;

namespace MTDiagnosticTool.Helpers
{
    class TouchTransform
    {

        /// <summary>
        /// This is the gap between each edge and its corner on a 0..1 scale; 0.1 puts the screen
        /// corners at 0.1 and 0.9 on both axes.
        /// </summary>
        private float screenCalibrationMargin;
        /// <summary>
        /// This holds the transform from the last resolve or reset; if it is null, TransformPoint
        /// and TransformPoints leave points unchanged.
        /// </summary>
        public PerspectiveTransform pTransform;
        /// <summary>
        /// copyMatrix fills this array in place, and GetTransformMatrix returns this same array
        /// rather than a copy, so callers see later updates.
        /// </summary>
        public float[,] Matrix = new float[3, 3];
        PointF[] vertexTouch = new PointF[4];
        /// <summary>
        /// These are the calibration corners after division by 100, filled by
        /// SetTouchCalibrationPoints.
        /// </summary>
        PointF[] vertexTouchCal = new PointF[4];
        /// <summary>
        /// These are the target corners; the constructor insets them by the margin, and
        /// SetScreenPoints or InitPointsTest replaces them.
        /// </summary>
        PointF[] vertexScreen = new PointF[4];

        public TouchTransform(float screencalibrationmargin)
        {
            screenCalibrationMargin = screencalibrationmargin;
            vertexScreen[0].X = screenCalibrationMargin;
            vertexScreen[0].Y = screenCalibrationMargin;
            vertexScreen[1].X = 1 - screenCalibrationMargin;
            vertexScreen[1].Y = screenCalibrationMargin;
            vertexScreen[2].X = 1 - screenCalibrationMargin;
            vertexScreen[2].Y = 1 - screenCalibrationMargin;
            vertexScreen[3].X = screenCalibrationMargin;
            vertexScreen[3].Y = 1 - screenCalibrationMargin;
            // Starts from the baseline transform so that Matrix and pTransform are set before any
            // calibration happens.
            ResetTransformMatrix();
        }

        public void ResolveTransformMatrix(PointF[] vertexCalibration)
        {
            // The points are used as given, with no division by 100, unlike the four-point
            // overload, and are expected in the same corner order as vertexScreen.
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(vertexCalibration, vertexScreen);
            transform.copyMatrix(Matrix);
            this.pTransform = transform;
        }

        public void ResolveTransformMatrix(PointF ptLT, PointF ptRT, PointF ptRB, PointF ptLB)
        {
            // Percent inputs are scaled to fractions first, so 12.5 becomes 0.125 and matches the
            // screen quad's 0..1 range.
            SetTouchCalibrationPoints(ptLT, ptRT, ptRB, ptLB);
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(vertexTouchCal, vertexScreen);
            transform.copyMatrix(Matrix);
            this.pTransform = transform;
        }

        public float[,] GetTransformMatrix()
        {
            return (Matrix);
        }

        public void TransformPoint(ref PointF point)
        {
            if (this.pTransform != null)
                this.pTransform.transformPoint(ref point);
        }

        public void TransformPoints(ref PointF ptLT, ref PointF ptRT, ref PointF ptRB, ref PointF ptLB)
        {
            var sourcePoints = new PointF[4];
            sourcePoints[0] = ptLT;
            sourcePoints[1] = ptRT;
            sourcePoints[2] = ptRB;
            sourcePoints[3] = ptLB;

            // Points are written back only when a transform exists; otherwise the ref arguments
            // keep their values.
            if (this.pTransform != null)
            {
                this.pTransform.transformPoints(ref sourcePoints);
                ptLT = sourcePoints[0];
                ptRT = sourcePoints[1];
                ptRB = sourcePoints[2];
                ptLB = sourcePoints[3];
            }
        }

        public void SetTransformMatrix(float[,] matrix)
        {
            // This replaces the array reference without touching pTransform, so TransformPoint
            // keeps using the previous transform, and the next resolve or reset writes into the
            // caller's array.
            this.Matrix = matrix;
        }

        public void ResetTransformMatrix()
        {
            // Maps the screen quad onto itself, which gives the baseline that CheckMatrixIdentity
            // also compares against.
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(vertexScreen, vertexScreen);
            transform.copyMatrix(this.Matrix);
            this.pTransform = transform;
        }

        public void SetTouchCalibrationPoints(PointF ptLT, PointF ptRT, PointF ptRB, PointF ptLB)
        {
            // The parameters are copies of the caller's structs, so dividing here leaves the
            // caller's points unchanged.
            ptLT.X /= 100;
            ptLT.Y /= 100;
            ptRT.X /= 100;
            ptRT.Y /= 100;
            ptRB.X /= 100;
            ptRB.Y /= 100;
            ptLB.X /= 100;
            ptLB.Y /= 100;
            vertexTouchCal[0] = ptLT;
            vertexTouchCal[1] = ptRT;
            vertexTouchCal[2] = ptRB;
            vertexTouchCal[3] = ptLB;
        }

        public void SetScreenPoints(PointF ptLT, PointF ptRT, PointF ptRB, PointF ptLB)
        {
            // This changes the target of later resolves and the baseline used by
            // ResetTransformMatrix and CheckMatrixIdentity; Matrix and pTransform stay as they are
            // until one of those runs.
            vertexScreen[0] = ptLT;
            vertexScreen[1] = ptRT;
            vertexScreen[2] = ptRB;
            vertexScreen[3] = ptLB;
        }

        public void GetTransformPointsInverse(float m11, float m12, float m13, float m21, float m22, float m23, float m31, float m32, float m33,
                                                           ref PointF p1, ref PointF p2, ref PointF p3, ref PointF p4)
        {
            // Each term is the cofactor of the matching entry; once divided by the determinant,
            // these are the coefficients applied to the points below.
            float m11inv = m22 * m33 - m23 * m32;
            float m12inv = m23 * m31 - m21 * m33;
            float m13inv = m21 * m32 - m22 * m31;
            float m21inv = m13 * m32 - m12 * m33;
            float m22inv = m11 * m33 - m13 * m31;
            float m23inv = m12 * m31 - m11 * m32;
            float m31inv = m12 * m23 - m13 * m22;
            float m32inv = m13 * m21 - m11 * m23;
            float m33inv = m11 * m22 - m12 * m21;

            // The determinant is expanded along the first row; when it is exactly zero the method
            // returns and all four points keep their input values.
            float det = (m11 * (m22 * m33 - m23 * m32)) - (m12 * (m33 * m21 - m23 * m31)) + (m13 * (m21 * m32 - m22 * m31));
            if (det == 0)
            {
                return;
            }
            m11inv = m11inv / det;
            m21inv = m21inv / det;
            m31inv = m31inv / det;
            m12inv = m12inv / det;
            m22inv = m22inv / det;
            m32inv = m32inv / det;
            m13inv = m13inv / det;
            m23inv = m23inv / det;
            m33inv = m33inv / det;


            // Each point is treated as a homogeneous coordinate and divided by denom, so a uniform
            // scale cancels: with 2 on the diagonal and 0 elsewhere, each diagonal cofactor is 4
            // and det is 8, so each diagonal coefficient is 0.5 and (0.3, 0.4) comes back
            // unchanged.
            float x = p1.X;
            float y = p1.Y;
            float denom = m31inv * x + m32inv * y + m33inv;
            p1.X = (m11inv * x + m12inv * y + m13inv) / denom;
            p1.Y = (m21inv * x + m22inv * y + m23inv) / denom;

            x = p2.X;
            y = p2.Y;
            denom = m31inv * x + m32inv * y + m33inv;
            p2.X = (m11inv * x + m12inv * y + m13inv) / denom;
            p2.Y = (m21inv * x + m22inv * y + m23inv) / denom;

            x = p3.X;
            y = p3.Y;
            denom = m31inv * x + m32inv * y + m33inv;
            p3.X = (m11inv * x + m12inv * y + m13inv);
            p3.Y = (m21inv * x + m22inv * y + m23inv);
            p3.X = (m11inv * x + m12inv * y + m13inv) / denom;
            p3.Y = (m21inv * x + m22inv * y + m23inv) / denom;

            x = p4.X;
            y = p4.Y;
            denom = m31inv * x + m32inv * y + m33inv;
            p4.X = (m11inv * x + m12inv * y + m13inv) / denom;
            p4.Y = (m21inv * x + m22inv * y + m23inv) / denom;
        }

        public Boolean CheckMatrixIdentity(float m11, float m12, float m13, float m21, float m22, float m23, float m31, float m32, float m33)
        {
            float[,] myMatrix = new float[3, 3];
            // Entries are compared after scaling by 100000 and truncating toward zero. So 0.999996
            // and 0.999999 both give 99999 and match, while 1.0000001 gives 100000 and does not
            // match 0.999999.
            float scale = 100000;
            // The expected values follow the current screen quad, so they change after
            // SetScreenPoints or InitPointsTest.
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(vertexScreen, vertexScreen);
            transform.copyMatrix(myMatrix);
            if ((int)(m11 * scale) != (int)(myMatrix[0, 0] * scale))
                return false;
            if ((int)(m12 * scale) != (int)(myMatrix[0, 1] * scale))
                return false;
            if ((int)(m13 * scale) != (int)(myMatrix[0, 2] * scale))
                return false;
            if ((int)(m21 * scale) != (int)(myMatrix[1, 0] * scale))
                return false;
            if ((int)(m22 * scale) != (int)(myMatrix[1, 1] * scale))
                return false;
            if ((int)(m23 * scale) != (int)(myMatrix[1, 2] * scale))
                return false;
            if ((int)(m31 * scale) != (int)(myMatrix[2, 0] * scale))
                return false;
            if ((int)(m32 * scale) != (int)(myMatrix[2, 1] * scale))
                return false;
            if ((int)(m33 * scale) != (int)(myMatrix[2, 2] * scale))
                return false;

            return true;
        }

        public void InitPointsTest()
        {
            // Fills all three corner sets with pixel-scale values. The screen quad becomes 800 by
            // 600 and stays that way for later resolves, resets and identity checks.
            vertexTouchCal[0].X = 80;
            vertexTouchCal[0].Y = 10;
            vertexTouchCal[1].X = 750;
            vertexTouchCal[1].Y = 50;
            vertexTouchCal[2].X = 680;
            vertexTouchCal[2].Y = 450;
            vertexTouchCal[3].X = 100;
            vertexTouchCal[3].Y = 500;

            vertexTouch[0].X = 150;
            vertexTouch[0].Y = 150;
            vertexTouch[1].X = 600;
            vertexTouch[1].Y = 150;
            vertexTouch[2].X = 650;
            vertexTouch[2].Y = 400;
            vertexTouch[3].X = 110;
            vertexTouch[3].Y = 450;
            vertexScreen[0].X = 0;
            vertexScreen[0].Y = 0;
            vertexScreen[1].X = 800;
            vertexScreen[1].Y = 0;
            vertexScreen[3].X = 0;
            vertexScreen[3].Y = 600;
            vertexScreen[2].X = 800;
            vertexScreen[2].Y = 600;
        }

        private void ResolveMatrixTest()
        {
            // Writes Matrix and transforms vertexTouch in place but leaves pTransform unchanged.
            PerspectiveTransform transform = PerspectiveTransform.quadrilateralToQuadrilateral(vertexTouchCal, vertexScreen);
            transform.copyMatrix(Matrix);
            transform.transformPoints(ref vertexTouch);
        }

        public void Test()
        {
            InitPointsTest();
            ResolveMatrixTest();
        }

    }
}
