using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// A detected shape drawn over DrawControl: its outline through the vertices and a dot at its
    /// touch point. Named after the shape id, so DrawControl finds it again by name.
    /// </summary>
    public class TelreroShape : Canvas
    {
        private readonly Polygon outline = new Polygon();
        private readonly Ellipse touchPoint = new Ellipse();
        private readonly double width;
        private readonly double height;

        /// <param name="w">Width of the drawing area in pixels.</param>
        /// <param name="h">Height of the drawing area in pixels.</param>
        /// <param name="scale">Pixels per millimetre of the screen; the outline needs only w and h.</param>
        public TelreroShape(ShadowSenseShape shape, double w, double h, double scale)
        {
            this.width = w;
            this.height = h;
            this.Name = String.Format("BAANTOSHAPE_{0}", shape.Id);
            outline.Stroke = Brushes.Blue;
            outline.StrokeThickness = 2;
            outline.Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 255));
            touchPoint.Fill = Brushes.Red;
            Children.Add(outline);
            Children.Add(touchPoint);
            UpdateShape(shape);
        }

        public void UpdateShape(ShadowSenseShape shape)
        {
            PointCollection points = new PointCollection();
            if (shape.Vertices != null)
            {
                foreach (Point vertex in shape.Vertices)
                {
                    points.Add(new Point(vertex.X * width, vertex.Y * height));
                }
            }
            outline.Points = points;
            outline.ToolTip = String.Format("{0} {1} x {2}", shape.Type, shape.Width, shape.Height);

            touchPoint.Width = 8;
            touchPoint.Height = 8;
            Canvas.SetLeft(touchPoint, shape.TouchPoint.X * width - 4);
            Canvas.SetTop(touchPoint, shape.TouchPoint.Y * height - 4);
        }
    }
}
