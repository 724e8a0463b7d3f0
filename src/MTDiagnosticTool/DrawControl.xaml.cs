/*
 * Draws touch input onto a drawing surface and keeps one child control in a layout grid for each
 * reported shape. The constructor builds a frozen gradient brush and seeds the physical screen
 * size. Loaded subscribes to resize, mouse and view-model shape events, and Unloaded removes the
 * same handlers. On load and on each resize, GetScreenWidthInPixels reads the app settings and the
 * monitor's pixel size and picks the physical dimensions again; MillimetersToPixels divides by
 * those to turn touch widths into pen thickness. Draw and DrawPoint scale touch positions to
 * control coordinates and hand lines or hover markers to DrawSurface.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using MTDiagnosticTool.Helpers;
using MahApps.Metro.Native;
using MTDiagnosticTool.UserControls;
using Telrero.USBLib;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Pairs a reported shape with the polygon drawn for it; the two fields are public and can be
    /// reassigned.
    /// </summary>
    public class SSPolygon
    {
        public Polygon Polygon;
        public ShadowSenseShape Shape;

        public SSPolygon(ShadowSenseShape shape, Polygon poly)
        {
            Polygon = poly;
            Shape = shape;
        }
    }

    /// <summary>
    /// Interaction logic for DrawControl.xaml
    /// </summary>
    public partial class DrawControl : UserControl
    {
        private WpfScreen screen;

        private const double POINT_DELTA_MAX = 0.001;

        private bool visualsDrawMode = true;
        private bool drawTouchPoint = true;
        private double penThickness = 1;

        /// <summary>
        /// Black from the centre out to 8/1000 of the radius, then light gray; both middle stops
        /// sit at 8/1000, so the edge is hard rather than blended.
        /// </summary>
        private RadialGradientBrush radialGradient = new RadialGradientBrush();

        public double PointDeltaMax { get { return POINT_DELTA_MAX; } }
        public bool DrawTouchPoint { get { return drawTouchPoint; } }

        private MainWindowViewModel vm;

        /// <summary>
        /// The physical size starts as the primary screen size in device-independent units and is
        /// replaced by the display-data size when it is available; both are picked again once the
        /// control loads.
        /// </summary>
        public DrawControl(MainWindowViewModel viewModel)
        {
            vm = viewModel;
            InitializeComponent();

            radialGradient.GradientOrigin = new Point(0.5, 0.5);
            radialGradient.RadiusX = 0.5;
            radialGradient.RadiusY = 0.5;
            radialGradient.GradientStops.Add(new GradientStop(Colors.Black, 0));
            radialGradient.GradientStops.Add(new GradientStop(Colors.Black, 8.0/1000));
            radialGradient.GradientStops.Add(new GradientStop(Colors.LightGray, 8.0 / 1000));
            radialGradient.GradientStops.Add(new GradientStop(Colors.LightGray, 1));
            // Freezing makes the brush read-only, so it cannot be changed after construction.
            radialGradient.Freeze();

            // Resize, mouse and view-model subscriptions wait until Loaded and are undone in
            // Unloaded, so repeated load/unload cycles never stack duplicate handlers.
            this.Loaded += DrawControl_Loaded;
            this.Unloaded += DrawControl_Unloaded;

            ScreenWidth = SystemParameters.PrimaryScreenWidth;
            ScreenHeight = SystemParameters.PrimaryScreenHeight;

            if (EdidHelper.HasSettings)
            {
                ScreenHeight = EdidHelper.PhysicalHeight;
                ScreenWidth = EdidHelper.PhysicalWidth;
            }
        }

        void DrawControl_Unloaded(object sender, RoutedEventArgs e)
        {
            this.SizeChanged -= DrawControl_SizeChanged;
            this.MouseDown -= OnMouseDown;

            if (null != vm)
            {
                vm.ShapeMoveEvent -= ShapeMoveEvent;
                vm.ShapeUpEvent -= ShapeUpEvent;
            }
        }

        void DrawControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.SizeChanged += DrawControl_SizeChanged;
            this.MouseDown += OnMouseDown;

            if(null != vm)
            {
                vm.ShapeMoveEvent += ShapeMoveEvent;
                vm.ShapeUpEvent += ShapeUpEvent;
            }

            // The pixel size and physical size must be known before any width can be converted.
            GetScreenWidthInPixels();
        }



        /// <summary>
        /// Finds the child by a name built from the shape id; if no child matches, nothing happens.
        /// </summary>
        void ShapeUpEvent(object sender, TelreroShapeEventArgs e)
        {
            TelreroShape child = Utility.FindChild<TelreroShape>(LayoutGrid, String.Format("BAANTOSHAPE_{0}", e.Shape.Id));

            if(null != child)
            {
                LayoutGrid.Children.Remove(child);
                child.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The first move for an id creates its child and later moves update it, so a shape only
        /// appears once it has moved.
        /// </summary>
        void ShapeMoveEvent(object sender, TelreroShapeEventArgs e)
        {
            TelreroShape child = Utility.FindChild<TelreroShape>(LayoutGrid, String.Format("BAANTOSHAPE_{0}", e.Shape.Id));

            if (null != child)
            {
               UpdateShape(e.Shape, child);
            }
            else
            {
                AddShape(e.Shape);
            }
        }

        void UpdateShape(ShadowSenseShape shape, TelreroShape poly)
        {
            poly.UpdateShape(shape);
        }

        

        void AddShape(ShadowSenseShape shape)
        {
            // The last argument is pixels per physical unit vertically; for example, 1080 pixels
            // over a height of 300 gives 3.6.
            TelreroShape poly = new TelreroShape(shape, this.ActualWidth, this.ActualHeight, (ScreenHeightPixels/ScreenHeight));
            LayoutGrid.Children.Add(poly);
        }

        public double ScreenWidth {get;set;}
        public double ScreenHeight { get; set; }
        public double ScreenWidthPixels { get; set; }
        public double ScreenHeightPixels { get; set; }
        public bool ThicknessEnabled { get; set; }
        public bool StylusEnabled { get; set; }
        public DrawColorMode DrawColorMode { get; set; }
        public DrawMode DrawMode { get; set; }

        /// <summary>
        /// Marks every mouse press as handled so it stops routing to parent elements.
        /// </summary>
        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void SetScreenPixels()
        {
            // FromVisual returns null while the control is not in a presented tree; the pixel
            // sizes then keep their earlier values, which start at 0.
            HwndSource hwndSource = (HwndSource)PresentationSource.FromVisual(this);

            if (null != hwndSource)
            {

                // MONITOR_DEFAULTTONEAREST asks for the nearest monitor, so a window lying across two
                // monitors still resolves to one.
                IntPtr ptr = WpfScreen.MonitorFromWindow(hwndSource.Handle, WpfScreen.MONITOR_DEFAULTTONEAREST);

                if (ptr != IntPtr.Zero) 
                {
                    // rcMonitor is the whole monitor rectangle, not the work area that excludes
                    // the taskbar.
                    MONITORINFO monitor = WpfScreen.GetMonitorInfo(ptr);
                    ScreenWidthPixels = monitor.rcMonitor.Width;
                    ScreenHeightPixels = monitor.rcMonitor.Height;
                }
            }
        }


        /// <summary>
        /// Runs on load and on every resize. A missing or unparsable setting leaves the earlier
        /// value, and a pen thickness is accepted only when it is above zero.
        /// </summary>
        private void GetScreenWidthInPixels()
        {
            screen = WpfScreen.GetScreenFrom(Window.GetWindow(this));

            try
            {
                bool b;
                if(bool.TryParse(System.Configuration.ConfigurationManager.AppSettings.Get("VisualsDrawMode"), out b))
                {
                    visualsDrawMode = b;
                }

                double pt = 0;
                if(double.TryParse(System.Configuration.ConfigurationManager.AppSettings.Get("PenThickness"), out pt))
                {
                    if (pt > 0) penThickness = pt;
                }

                SetScreenPixels();

                // Configured physical dimensions take priority, then those of the display data.
                // Without either, ScreenWidth equals ScreenWidthPixels, so the millimetre
                // conversion becomes a 1:1 mapping.
                if (vm.Settings.ScreenWidth > 0 && vm.Settings.ScreenHeight > 0)
                {
                    ScreenWidth = vm.Settings.ScreenWidth;
                    ScreenHeight = vm.Settings.ScreenHeight;
                }
                else
                {
                    ScreenWidth = EdidHelper.HasSettings ? EdidHelper.PhysicalWidth : ScreenWidthPixels;
                    ScreenHeight = EdidHelper.HasSettings ? EdidHelper.PhysicalHeight : ScreenHeightPixels;
                }
            }
            catch (OutOfMemoryException)
            {
                MessageBox.Show("Out of memory exception.Please Restart Application!", "Memory Exception", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception)
            {
                MessageBox.Show("Out of memory exception.Please Restart Application!", "Memory Exception", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        void DrawControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GetScreenWidthInPixels();
        }

        /// <summary>
        /// For example, 1920 pixels across a width of 480 gives 4 pixels per unit, so a width of 5
        /// becomes 20 pixels.
        /// </summary>
        private double MillimetersToPixels(int mm)
        {
            return (mm * ScreenWidthPixels / ScreenWidth);
        }


        // Draws the visuals.
        public void DrawPoint(Touch p1, bool lineMode, bool stylusEnable, DrawColorMode mode)
        {
            // A touch whose width is 4095 is not drawn.
            if (4095 == p1.Width)
            {
                return;
            }

            // X and Y are scaled by the control's actual size, so 0.5 lands at the middle.
            double x1 = p1.X * this.ActualWidth;
            double y1 = p1.Y * this.ActualHeight;

            Pen pen = new Pen();
            pen.LineJoin = PenLineJoin.Round;
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;

            double w1 = MillimetersToPixels(p1.Width);
            // Only finger touches or eraser input take the measured width, and only in line mode;
            // everything else uses the configured pen thickness.
            pen.Thickness = (lineMode && (p1.Type == TouchType.Touch || p1.Mode == StylusMode.Erase)) ? w1 : penThickness;
            pen.Brush = mode == DrawColorMode.Black ? new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) : new SolidColorBrush(Utility.TouchColor.GetColor(p1.Id));

            // The start and end points are the same, so this draws a dot; the pen thickness serves
            // as both the start width and the end width.
            DrawSurface.DrawLine(new Point(x1, y1), new Point(x1, y1), pen, p1.Type, p1.Mode, stylusEnable, pen.Thickness, pen.Thickness);
        }

        public void ClearHover(Touch touch)
        {
            DrawSurface.ClearHover(touch);
        }

        public void Draw(Touch p1, Touch p2)
        {
            double x1 = p1.X * this.ActualWidth;
            double x2 = p2.X * this.ActualWidth;
            double y1 = p1.Y * this.ActualHeight;
            double y2 = p2.Y * this.ActualHeight;

            // In windowed mode, positions are scaled to the screen's device bounds and mapped into
            // control space. The segment is skipped when the app is not active, no screen was
            // found, the mapping throws, or the hit test at the first point finds nothing.
            if (DrawMode == DrawMode.Windowed)
            {
                if (false == Utility.ApplicationIsActivated()) return;
                if (null == screen) return;


                Point P1;
                Point P2;

                try
                {
                    P1 = this.PointFromScreen(new Point((int)(p1.X * screen.DeviceBounds.Width), (int)(p1.Y * screen.DeviceBounds.Height)));
                    P2 = this.PointFromScreen(new Point((int)(p2.X * screen.DeviceBounds.Width), (int)(p2.Y * screen.DeviceBounds.Height)));

                    x1 = P1.X;
                    x2 = P2.X;
                    y1 = P1.Y;
                    y2 = P2.Y;
                }
                catch
                {
                    return;
                }

                HitTestResult HtResult;
                HtResult = WpfScreen.HitTest(Window.GetWindow(this), P1);
                if (null == HtResult) return;

            }

            // This check runs after the windowed mapping, so either endpoint with width 4095 drops
            // the whole segment.
            if (4095 == p1.Width || 4095 == p2.Width) return;

            // A hovering second touch shows a marker at its position instead of a line, and
            // returns before the hover is cleared.
            if (p2.Hover)
            {
                DrawSurface.DrawHover(p1, new Point(x2, y2));
                return;
            }

            // Removes the touch's hover marker before its contact line is drawn.
            ClearHover(p2);

            Pen pen = new Pen();
            pen.LineJoin = PenLineJoin.Round;
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;

            double w1 = MillimetersToPixels(p1.Width);

            pen.Thickness = (ThicknessEnabled && (p1.Type == TouchType.Touch || p1.Mode == StylusMode.Erase)) ? w1 : penThickness;

            // The start width comes from p1 and the end width from p2, so the stroke tapers; at 4
            // pixels per unit, widths 2 and 4 give 8 and 16 pixels.
            double start = (ThicknessEnabled && (p1.Type == TouchType.Touch || p1.Mode == StylusMode.Erase)) ? w1 : penThickness;
            double end = (ThicknessEnabled && (p1.Type == TouchType.Touch || p1.Mode == StylusMode.Erase)) ? MillimetersToPixels(p2.Width) : penThickness;

            pen.Brush = this.DrawColorMode == DrawColorMode.Black ? new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)) : new SolidColorBrush(Utility.TouchColor.GetColor(p1.Id));

            // Type, mode and stylus flag come from p2, while the colour and width choice follow
            // p1.
            DrawSurface.DrawLine(new Point(x1, y1), new Point(x2, y2), pen, p2.Type, p2.Mode, StylusEnabled, start, end);
        }

        /// <summary>
        /// Delegates to the drawing surface; shape children in the layout grid are not removed.
        /// </summary>
        public void Clear()
        {
            DrawSurface.Clear();
        }
    }
}
