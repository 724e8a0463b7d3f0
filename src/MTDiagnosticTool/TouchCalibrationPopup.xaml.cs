/*
 * Full-window touch calibration where the user holds a mouse, stylus or touch point still on each
 * of four corner markers in turn. Every input handler reduces to Down, Move or Up. Move keeps the
 * current marker's position, normalised to the window size. A 100 ms timer checks for stillness
 * and starts a two-second hold timer, and when that timer fires the index moves to the next
 * marker. After the fourth marker all points go to the view model. The marker lists are built in
 * Loaded, so Move and the timers rely on Loaded having run first.
 */
namespace MTDiagnosticTool
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    using Cinch;


    using MahApps.Metro.Controls;

    /// <summary>
    ///     Interaction logic for TouchCalibrationPopup.xaml
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("TouchCalibrationPopup", typeof(TouchCalibrationPopup))]
    public partial class TouchCalibrationPopup : Window
    {
        #region Constants

        /// <summary>
        /// Width and height of each guide marker; the radius of 35 used in Loaded is half of this,
        /// so each marker's centre lands on its offset point.
        /// </summary>
        private const double DOT_SIZE = 70;

        /// <summary>
        /// Fraction of the window's width and height between each edge and a marker centre; in a
        /// 1000-wide window, centres sit at x = 150 and x = 850.
        /// </summary>
        private const double OFFSET = .15;

        #endregion

        #region Fields

        /// <summary>
        /// Zero-based marker being calibrated; it reaches completedMarkers.Count (4) once all
        /// points are taken, and ButtonClick can lower it.
        /// </summary>
        private int index;

        private List<Control> guideMarkers;

        /// <summary>
        /// Parallel to guideMarkers; entries before index are shown as done, and the entry at index
        /// follows the pointer in Move.
        /// </summary>
        private List<Control> completedMarkers;

        /// <summary>
        /// Polls for stillness every 100 ms; it only runs between Down and Up.
        /// </summary>
        private DispatcherTimer elapseTime;

        private DispatcherTimer holdTime;

        /// <summary>
        /// Captured positions as fractions of ActualWidth and ActualHeight, one per marker, in
        /// marker order.
        /// </summary>
        private Point[] markerPoints = new Point[4];

        /// <summary>
        /// Previous pointer position used to measure movement; Up resets it to the origin.
        /// </summary>
        private Point lastPoint;

        private double distance;

        /// <summary>
        /// True while the pie is in "Playing" and the hold countdown has started; it stops
        /// ElapseTimeTick from restarting the countdown on every tick.
        /// </summary>
        private bool playing;

        /// <summary>
        /// Set on Down and on every move longer than 5 units; ElapseTimeTick compares it with the
        /// current time.
        /// </summary>
        private DateTime timeOfLastMove;

        #endregion

        /// <summary>
        /// Gets the distance between points.
        /// </summary>
        /// <param name="p">The first point p.</param>
        /// <param name="q">The second point q.</param>
        /// <returns>The distance between point p and point q.</returns>
        public static double GetDistanceBetweenPoints(Point p, Point q)
        {
            // Euclidean distance; for example, (0,0) to (3,4) gives 5, which Move does not count
            // as movement because it needs more than 5.
            double a = p.X - q.X;
            double b = p.Y - q.Y;

            return Math.Sqrt((a * a) + (b * b));
        }

        public TouchCalibrationPopup()
        {
            Owner = Application.Current.MainWindow;
            InitializeComponent();
            Topmost = true;

            // Preview (tunnelling) events reach the window before its child elements, so presses
            // on the markers are still seen here.
            this.Loaded += this.TouchCalibrationPopupLoaded;
            this.Unloaded += this.TouchCalibrationPopupUnloaded;

            this.PreviewMouseDown += this.TouchCalibrationPopupMouseDown;
            this.PreviewMouseUp += this.TouchCalibrationPopupMouseUp;
            this.PreviewMouseMove += this.TouchCalibrationPopupMouseMove;

            this.PreviewStylusDown += this.TouchCalibrationPopupStylusDown;
            this.PreviewStylusUp += this.TouchCalibrationPopupStylusUp;
            this.PreviewStylusMove += this.TouchCalibrationPopupStylusMove;

            this.PreviewTouchDown += this.TouchCalibrationPopupTouchDown;
            this.PreviewTouchUp += this.TouchCalibrationPopupTouchUp;
            this.PreviewTouchMove += this.TouchCalibrationPopupTouchMove;

            this.elapseTime = new DispatcherTimer();
            this.elapseTime.Interval = TimeSpan.FromMilliseconds(100);
            this.elapseTime.Tick += this.ElapseTimeTick;

            this.holdTime = new DispatcherTimer();
            this.holdTime.Interval = TimeSpan.FromSeconds(2);
            this.holdTime.Tick += this.HoldTimeTick;
        }

        /// <summary>
        /// The stylus, touch and mouse handlers only convert the event position to window
        /// coordinates and pass it to Down, Move or Up.
        /// </summary>
        private void TouchCalibrationPopupStylusDown(object sender, StylusDownEventArgs e)
        {
            this.Down(e.GetPosition(this));
        }

        private void TouchCalibrationPopupStylusMove(object sender, StylusEventArgs e)
        {
            this.Move(e.GetPosition(this));
        }

        private void TouchCalibrationPopupStylusUp(object sender, StylusEventArgs e)
        {
            this.Up();
        }

        private void TouchCalibrationPopupTouchMove(object sender, TouchEventArgs e)
        {
            this.Move(e.GetTouchPoint(this).Position);
        }

        private void TouchCalibrationPopupTouchUp(object sender, TouchEventArgs e)
        {
            this.Up();
        }

        private void TouchCalibrationPopupTouchDown(object sender, TouchEventArgs e)
        {
            this.Down(e.GetTouchPoint(this).Position);
        }

        private void TouchCalibrationPopupMouseMove(object sender, MouseEventArgs e)
        {
            this.Move(e.GetPosition(this));
        }

        private void TouchCalibrationPopupMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Down(e.GetPosition(this));
        }

        private void TouchCalibrationPopupMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.Up();
        }

        private void ElapseTimeTick(object sender, EventArgs e)
        {
            // The pointer counts as still when it has not moved more than 5 units for over a
            // second. With the last move at t = 0, a tick at about t = 1.1 s starts the two-second
            // hold, which then fires near t = 3.1 s.
            if (DateTime.Now > this.timeOfLastMove.AddMilliseconds(1000))
            {
                if (!this.playing)
                {
                    VisualStateManager.GoToState(this.PieMarker, "Playing", false);
                    this.playing = true;
                    this.holdTime.Interval = TimeSpan.FromSeconds(2);
                    this.holdTime.Start();
                }
            }
            else
            {
                // If the pointer moves during the countdown, the animation is reset and the hold
                // is cancelled, so another full second of stillness is needed.
                if (this.playing)
                {
                    VisualStateManager.GoToState(this.PieMarker, "BaseState", false);
                    this.playing = false;
                    this.holdTime.Stop();
                }
            }
        }

        private void HoldTimeTick(object sender, EventArgs e)
        {
            // Stopping first makes each hold accept one point. Because playing stays true, the
            // next marker's countdown starts only after the pointer moves and settles again, or
            // after Up.
            this.holdTime.Stop();

            // The point for the finished marker is already in markerPoints, written by the last
            // Move.
            ++this.index;

            this.UpdateMarkers();

            VisualStateManager.GoToState(this.PieMarker, "BaseState", false);

            // After the fourth point, index is pinned at 4 and the four normalised points go to
            // the view model; if the DataContext is another type, nothing is sent.
            if (this.index >= this.completedMarkers.Count)
            {
                this.index = this.completedMarkers.Count;
                var viewModel = this.DataContext as TouchCalibrationViewModel;
                if (viewModel != null)
                {
                    viewModel.AcceptCalibrationTouch(this.markerPoints);
                }
            }
        }

        /// <summary>
        /// Hides every marker, then shows the guide at index and the completed markers before it.
        /// At index 2, guide 3 and completed markers 1 and 2 are visible; at index 4, only the
        /// completed markers show.
        /// </summary>
        private void UpdateMarkers()
        {
            for (int i = 0; i < this.guideMarkers.Count; ++i)
            {
                this.completedMarkers[i].Visibility = Visibility.Hidden;
                this.guideMarkers[i].Visibility = Visibility.Hidden;

                if (i == this.index)
                {
                    this.guideMarkers[i].Visibility = Visibility.Visible;
                }

                if (i < this.index)
                {
                    this.completedMarkers[i].Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Treats the press position as the last point and the current time as the last move, so at
        /// least one second of stillness must follow before the hold begins.
        /// </summary>
        private void Down(Point point)
        {
            this.PieMarker.Visibility = Visibility.Visible;            
            
            this.elapseTime.Interval = TimeSpan.FromMilliseconds(100);
            this.elapseTime.Start();
            this.lastPoint = point;
            this.timeOfLastMove = DateTime.Now;

            var viewModel = this.DataContext as TouchCalibrationViewModel;
            if (viewModel != null)
            {
                viewModel.ResetTimerCommand.Execute(null);
            }
        }

        /// <summary>
        /// Cancels any capture in progress by hiding the pie, stopping both timers and clearing
        /// playing, so the next press starts fresh.
        /// </summary>
        private void Up()
        {
            this.PieMarker.Visibility = Visibility.Hidden;
            this.elapseTime.Stop();
            VisualStateManager.GoToState(this.PieMarker, "BaseState", false);
            this.lastPoint = new Point();

            this.playing = false;

            this.holdTime.Stop();

            var viewModel = this.DataContext as TouchCalibrationViewModel;
            if (viewModel != null)
            {
                viewModel.ResetTimerCommand.Execute(null);
            }
        }

        /// <summary>
        /// The pie always follows the pointer; while markers remain, so does the current completed
        /// marker.
        /// </summary>
        private void Move(Point p)
        {
            Canvas.SetTop(this.PieMarker, p.Y);
            Canvas.SetLeft(this.PieMarker, p.X);

            if (this.index < this.completedMarkers.Count)
            {
                Canvas.SetTop(this.completedMarkers[this.index], p.Y);
                Canvas.SetLeft(this.completedMarkers[this.index], p.X);

                // Stored as fractions of the window; (150, 90) in a 1000×600 window becomes (0.15,
                // 0.15). The recorded point is wherever the pointer was at the last move before
                // the hold fired.
                this.markerPoints[this.index] = new Point(p.X / this.ActualWidth, p.Y / this.ActualHeight);
            }

            if (GetDistanceBetweenPoints(p, this.lastPoint) > 5)
            {
                this.timeOfLastMove = DateTime.Now;
            }

            this.lastPoint = p;
        }

        /// <summary>
        /// Detaches every handler and stops and unhooks both timers, so no timer fires after the
        /// window unloads.
        /// </summary>
        private void TouchCalibrationPopupUnloaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= this.TouchCalibrationPopupLoaded;
            this.Unloaded -= this.TouchCalibrationPopupUnloaded;

            this.PreviewMouseDown -= this.TouchCalibrationPopupMouseDown;
            this.PreviewMouseUp -= this.TouchCalibrationPopupMouseUp;
            this.PreviewMouseMove -= this.TouchCalibrationPopupMouseMove;

            this.PreviewStylusDown -= this.TouchCalibrationPopupStylusDown;
            this.PreviewStylusUp -= this.TouchCalibrationPopupStylusUp;
            this.PreviewStylusMove -= this.TouchCalibrationPopupStylusMove;

            this.PreviewTouchDown -= this.TouchCalibrationPopupTouchDown;
            this.PreviewTouchUp -= this.TouchCalibrationPopupTouchUp;
            this.PreviewTouchMove -= this.TouchCalibrationPopupTouchMove;

            this.holdTime.Stop();
            this.holdTime.Tick -= this.HoldTimeTick;
            this.elapseTime.Stop();
            this.elapseTime.Tick -= this.ElapseTimeTick;
        }

        /// <summary>
        /// Marker placement needs ActualWidth and ActualHeight, which are set only after layout.
        /// Marker1 sits top-left, Marker2 top-right, Marker3 bottom-right and Marker4 bottom-left,
        /// a clockwise order. In a 1000×600 window, Marker1's left is 150 − 35 = 115 and its top is
        /// 90 − 35 = 55.
        /// </summary>
        private void TouchCalibrationPopupLoaded(object sender, RoutedEventArgs e)
        {
            this.guideMarkers = new List<Control>();
            this.guideMarkers.Add(this.Marker1);
            this.guideMarkers.Add(this.Marker2);
            this.guideMarkers.Add(this.Marker3);
            this.guideMarkers.Add(this.Marker4);

            this.Marker1.Width = this.Marker2.Width = this.Marker3.Width = this.Marker4.Width = DOT_SIZE;
            this.Marker1.Height = this.Marker2.Height = this.Marker3.Height = this.Marker4.Height = DOT_SIZE;

            this.completedMarkers = new List<Control>();
            this.completedMarkers.Add(this.CompleterMarker1);
            this.completedMarkers.Add(this.CompleterMarker2);
            this.completedMarkers.Add(this.CompleterMarker3);
            this.completedMarkers.Add(this.CompleterMarker4);

            double radius = 35;

            Canvas.SetLeft(this.Marker1, this.ActualWidth * OFFSET - radius);
            Canvas.SetLeft(this.Marker2, this.ActualWidth * (1.0 - OFFSET) - radius);
            Canvas.SetLeft(this.Marker4, this.ActualWidth * OFFSET - radius);
            Canvas.SetLeft(this.Marker3, this.ActualWidth * (1.0 - OFFSET) - radius);

            Canvas.SetTop(this.Marker1, this.ActualHeight * OFFSET - radius);
            Canvas.SetTop(this.Marker2, this.ActualHeight * OFFSET - radius);
            Canvas.SetTop(this.Marker4, this.ActualHeight * (1.0 - OFFSET) - radius);
            Canvas.SetTop(this.Marker3, this.ActualHeight * (1.0 - OFFSET) - radius);
        }


        /// <summary>
        /// Steps back one marker, never below zero, so it can be captured again; its entry in
        /// markerPoints is overwritten by the next Move.
        /// </summary>
        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.index > 0)
            {
                --this.index;
            }

            this.UpdateMarkers();
        }
    }
}
