namespace MTDiagnosticTool
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using Cinch;

    using Telrero.USBLib;

    /// <summary>
    /// Interaction logic for StylusCalibrationPopup.xaml: draws the stylus or eraser strokes
    /// and, once calibrated, the measured size with its range.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("StylusCalibrationPopup", typeof(StylusCalibrationPopup))]
    public partial class StylusCalibrationPopup : Window
    {
        public StylusCalibrationPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Physical screen width in millimetres.
        /// </summary>
        public double ScreenWidth { get; set; }

        /// <summary>
        /// Physical screen height in millimetres.
        /// </summary>
        public double ScreenHeight { get; set; }

        /// <summary>
        /// Millimetres to pixels across the window; without a physical width one millimetre is one
        /// pixel.
        /// </summary>
        public double MillimetersToPixels(double mm)
        {
            if (ScreenWidth <= 0 || ActualWidth <= 0)
            {
                return mm;
            }
            return Utility.MillimetersToPixels(mm, ActualWidth, ScreenWidth);
        }

        /// <summary>
        /// Draws the segment between two samples; in line mode it is as wide as the sample.
        /// </summary>
        public void Draw(Touch p1, Touch p2, bool lineMode, bool stylusEnable, DrawColorMode mode)
        {
            Line line = new Line
            {
                X1 = p1.X * ActualWidth,
                Y1 = p1.Y * ActualHeight,
                X2 = p2.X * ActualWidth,
                Y2 = p2.Y * ActualHeight,
                StrokeThickness = lineMode ? MillimetersToPixels(p1.Width) : 1,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stroke = mode == DrawColorMode.Black ? Brushes.Black : new SolidColorBrush(Utility.TouchColor.GetColor(p1.Id))
            };
            canvas.Children.Add(line);
        }

        /// <summary>
        /// Draws circles of the measured size and of its range in the middle of the window.
        /// </summary>
        public void DrawStylusSample(double mm, double min, double max, bool eraser)
        {
            Brush brush = eraser ? Brushes.OrangeRed : Brushes.Blue;
            AddCircle(max, brush, 1);
            AddCircle(mm, brush, 3);
            if (min > 0)
            {
                AddCircle(min, brush, 1);
            }
        }

        public void Clear()
        {
            canvas.Children.Clear();
        }

        private void AddCircle(double diameterMM, Brush brush, double thickness)
        {
            double diameter = MillimetersToPixels(diameterMM);
            Ellipse circle = new Ellipse { Width = diameter, Height = diameter, Stroke = brush, StrokeThickness = thickness };
            Canvas.SetLeft(circle, (ActualWidth - diameter) / 2);
            Canvas.SetTop(circle, (ActualHeight - diameter) / 2);
            canvas.Children.Add(circle);
        }
    }
}
