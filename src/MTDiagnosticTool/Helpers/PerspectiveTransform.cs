using System;
using System.Drawing;

namespace MTDiagnosticTool.Helpers
{
    /// <summary>
    /// A plane-to-plane perspective (projective) mapping held as a 3 x 3 matrix a, applied to a
    /// point as x' = (a11 x + a21 y + a31) / (a13 x + a23 y + a33) and
    /// y' = (a12 x + a22 y + a32) / (a13 x + a23 y + a33).
    /// </summary>
    public class PerspectiveTransform
    {
        private readonly float a11, a12, a13, a21, a22, a23, a31, a32, a33;

        private PerspectiveTransform(float a11, float a12, float a13,
                                     float a21, float a22, float a23,
                                     float a31, float a32, float a33)
        {
            this.a11 = a11;
            this.a12 = a12;
            this.a13 = a13;
            this.a21 = a21;
            this.a22 = a22;
            this.a23 = a23;
            this.a31 = a31;
            this.a32 = a32;
            this.a33 = a33;
        }

        /// <summary>
        /// The mapping that takes each of the four source corners onto the destination corner of
        /// the same index.
        /// </summary>
        public static PerspectiveTransform quadrilateralToQuadrilateral(PointF[] source, PointF[] destination)
        {
            PerspectiveTransform toSource = squareToQuadrilateral(source);
            PerspectiveTransform toDestination = squareToQuadrilateral(destination);
            return toSource.adjoint().times(toDestination);
        }

        /// <summary>
        /// Maps the unit square (0,0), (1,0), (1,1), (0,1) onto the four corners.
        /// </summary>
        private static PerspectiveTransform squareToQuadrilateral(PointF[] q)
        {
            float dx3 = q[0].X - q[1].X + q[2].X - q[3].X;
            float dy3 = q[0].Y - q[1].Y + q[2].Y - q[3].Y;
            if (dx3 == 0f && dy3 == 0f)
            {
                // A parallelogram: the mapping is affine.
                return new PerspectiveTransform(q[1].X - q[0].X, q[1].Y - q[0].Y, 0f,
                                                q[2].X - q[1].X, q[2].Y - q[1].Y, 0f,
                                                q[0].X, q[0].Y, 1f);
            }
            float dx1 = q[1].X - q[2].X;
            float dx2 = q[3].X - q[2].X;
            float dy1 = q[1].Y - q[2].Y;
            float dy2 = q[3].Y - q[2].Y;
            float denominator = dx1 * dy2 - dx2 * dy1;
            float g = (dx3 * dy2 - dx2 * dy3) / denominator;
            float h = (dx1 * dy3 - dx3 * dy1) / denominator;
            return new PerspectiveTransform(q[1].X - q[0].X + g * q[1].X, q[1].Y - q[0].Y + g * q[1].Y, g,
                                            q[3].X - q[0].X + h * q[3].X, q[3].Y - q[0].Y + h * q[3].Y, h,
                                            q[0].X, q[0].Y, 1f);
        }

        /// <summary>
        /// The adjugate, which inverts the mapping up to a scale that the projective divide removes.
        /// </summary>
        private PerspectiveTransform adjoint()
        {
            return new PerspectiveTransform(a22 * a33 - a23 * a32, a13 * a32 - a12 * a33, a12 * a23 - a13 * a22,
                                            a23 * a31 - a21 * a33, a11 * a33 - a13 * a31, a13 * a21 - a11 * a23,
                                            a21 * a32 - a22 * a31, a12 * a31 - a11 * a32, a11 * a22 - a12 * a21);
        }

        /// <summary>
        /// This mapping followed by the other one.
        /// </summary>
        private PerspectiveTransform times(PerspectiveTransform o)
        {
            return new PerspectiveTransform(a11 * o.a11 + a12 * o.a21 + a13 * o.a31,
                                            a11 * o.a12 + a12 * o.a22 + a13 * o.a32,
                                            a11 * o.a13 + a12 * o.a23 + a13 * o.a33,
                                            a21 * o.a11 + a22 * o.a21 + a23 * o.a31,
                                            a21 * o.a12 + a22 * o.a22 + a23 * o.a32,
                                            a21 * o.a13 + a22 * o.a23 + a23 * o.a33,
                                            a31 * o.a11 + a32 * o.a21 + a33 * o.a31,
                                            a31 * o.a12 + a32 * o.a22 + a33 * o.a32,
                                            a31 * o.a13 + a32 * o.a23 + a33 * o.a33);
        }

        /// <summary>
        /// Writes the matrix into a 3 x 3 array, element [i, j] holding a(i+1)(j+1).
        /// </summary>
        public void copyMatrix(float[,] matrix)
        {
            matrix[0, 0] = a11;
            matrix[0, 1] = a12;
            matrix[0, 2] = a13;
            matrix[1, 0] = a21;
            matrix[1, 1] = a22;
            matrix[1, 2] = a23;
            matrix[2, 0] = a31;
            matrix[2, 1] = a32;
            matrix[2, 2] = a33;
        }

        public void transformPoint(ref PointF point)
        {
            float x = point.X;
            float y = point.Y;
            float denominator = a13 * x + a23 * y + a33;
            point.X = (a11 * x + a21 * y + a31) / denominator;
            point.Y = (a12 * x + a22 * y + a32) / denominator;
        }

        public void transformPoints(ref PointF[] points)
        {
            for (int i = 0; i < points.Length; i++)
            {
                transformPoint(ref points[i]);
            }
        }
    }
}
