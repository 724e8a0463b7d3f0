/*
 * Draws touch input as retained WPF visuals: each line segment and each hover circle is its own
 * DrawingVisual in a VisualCollection. VisualChildrenCount and GetVisualChild expose that
 * collection as this element's children, so WPF renders it. Hover circles are also indexed by
 * touch id, so the next hover for a touch, or ClearHover, can take the old circle out. Strokes
 * stay until Clear empties both stores together.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// DrawControl's drawing surface: keeps every stroke as a visual, and one hover marker per
    /// touch id.
    /// </summary>
    public class Renderer : FrameworkElement
    {
        /// <summary>
        /// The radius of the grey hover circle, in device-independent units, for both axes.
        /// </summary>
        private const double HOVER_RADIUS = 6;

        /// <summary>
        /// Every visual this element shows, strokes and hovers alike, in the order they were added.
        /// </summary>
        private readonly VisualCollection visuals;
        /// <summary>
        /// The hover circle for each touch id. Each circle is also held in visuals, so both stores
        /// must change together.
        /// </summary>
        private readonly Dictionary<int, DrawingVisual> hovers = new Dictionary<int, DrawingVisual>();

        public Renderer()
        {
            // Passing this element as the parent makes every visual added later its child.
            visuals = new VisualCollection(this);
        }

        protected override int VisualChildrenCount
        {
            get { return visuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        /// <summary>
        /// Draws a segment whose width runs from start to end. With a stylus in erase mode the
        /// segment is painted white over what was drawn.
        /// </summary>
        public void DrawLine(Point p1, Point p2, Pen pen, TouchType type, StylusMode mode, bool stylusEnabled, double start, double end)
        {
            // Erase mode only counts while the stylus is enabled. Otherwise the segment uses the
            // pen's brush, and the pen's own thickness is ignored.
            Brush brush = (stylusEnabled && mode == StylusMode.Erase) ? Brushes.White : pen.Brush;
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Pen startPen = new Pen(brush, start) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                // Splitting at the midpoint lets the width change along the segment. With start 2
                // and end 6, the first half is 2 wide and the second 6 wide, and round caps hide
                // the step where they meet.
                Point middle = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                dc.DrawLine(startPen, p1, middle);
                Pen endPen = new Pen(brush, end) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                dc.DrawLine(endPen, middle, p2);
            }
            // Each call adds one visual, so the child count grows by one per segment until Clear.
            visuals.Add(visual);
        }

        public void DrawHover(Touch touch, Point point)
        {
            // Removing the previous circle first keeps at most one hover circle per touch id.
            ClearHover(touch);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawEllipse(null, new Pen(Brushes.Gray, 1), point, HOVER_RADIUS, HOVER_RADIUS);
            }
            hovers[touch.Id] = visual;
            visuals.Add(visual);
        }

        public void ClearHover(Touch touch)
        {
            DrawingVisual visual;
            // A touch with no hover circle is ignored, so calling this twice or before any
            // DrawHover is harmless.
            if (hovers.TryGetValue(touch.Id, out visual))
            {
                visuals.Remove(visual);
                hovers.Remove(touch.Id);
            }
        }

        public void Clear()
        {
            // Emptying both stores together keeps no id in hovers pointing at a visual that is no
            // longer shown.
            visuals.Clear();
            hovers.Clear();
        }
    }
}
