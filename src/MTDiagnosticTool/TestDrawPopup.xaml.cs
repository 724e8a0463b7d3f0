/*
 * Turns the draw test's view model into a canvas of zone borders. A change of its Rect rebuilds
 * the zones, and a change of its Points redraws the shape named Pol. Each zone carries its segment
 * number as a string Tag. Fire passes the sender's Tag as the command parameter, so the view model
 * learns which zone the pointer entered. The window keeps no test state of its own; the zone list
 * exists only so that a new layout can remove the previous borders.
 */
namespace MTDiagnosticTool
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;

    using Cinch;

    /// <summary>
    /// Interaction logic for TestDrawPopup.xaml: the draw test's path of eight zones, from Start
    /// (0) at the top left to End (7) at the bottom right, laid out from the sizes the test reads
    /// from the media configuration. Mouse and touch events go to the test's commands.
    /// </summary>
    [PopupNameToViewLookupKeyMetadataAttribute("TestDrawPopup", typeof(TestDrawPopup))]
    public partial class TestDrawPopup : Window
    {
        /// <summary>
        /// Borders added by the last layout, kept so that the next layout removes exactly these and
        /// leaves the other canvas children alone.
        /// </summary>
        private readonly List<Border> zones = new List<Border>();

        public TestDrawPopup()
        {
            InitializeComponent();
            // Moves the PropertyChanged subscription from the old data context to the new one, so
            // a replaced view model no longer redraws this window.
            DataContextChanged += (sender, e) =>
            {
                INotifyPropertyChanged old = e.OldValue as INotifyPropertyChanged;
                if (old != null)
                {
                    old.PropertyChanged -= ViewModel_PropertyChanged;
                }
                INotifyPropertyChanged vm = e.NewValue as INotifyPropertyChanged;
                if (vm != null)
                {
                    vm.PropertyChanged += ViewModel_PropertyChanged;
                }
            };
        }

        private TestDrawViewModel ViewModel
        {
            get { return DataContext as TestDrawViewModel; }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Rect")
            {
                LayoutZones();
            }
            else if (e.PropertyName == "Points")
            {
                // Copied into a new collection on every notification, so the shape shows the view
                // model's points as they stand at that moment.
                Pol.Points = new PointCollection(ViewModel.Points);
            }
        }

        private void LayoutZones()
        {
            TestDrawViewModel vm = ViewModel;
            foreach (Border zone in zones)
            {
                canv.Children.Remove(zone);
            }
            zones.Clear();

            // Worked example: Rect 100 x 50, FillerWidth 10, TotalWidth 500, FillerHeight 20 and
            // StubbyHeights 30 give xRight 410, y1 100, y2 180 and half 200. Zone 1 then runs from
            // x 110 to 510. Zone 2 is the 100 x 30 stub at (410, 70) joining row one to row two,
            // and zone 4 is the stub at (10, 150) leading down to row three. Zones 5, 6 and 7 meet
            // at x 210 and 410.
            double w = vm.Rect.Width;
            double h = vm.Rect.Height;
            double x0 = vm.FillerWidth;
            double xRight = vm.FillerWidth + vm.TotalWidth - w;
            double y0 = vm.FillerHeight;
            double y1 = y0 + h + vm.StubbyHeights;
            double y2 = y1 + h + vm.StubbyHeights;
            double half = (vm.TotalWidth - w) / 2;

            AddZone(0, x0, y0, w, h);
            AddZone(1, x0 + w, y0, vm.TotalWidth - w, h);
            AddZone(2, xRight, y0 + h, w, vm.StubbyHeights);
            AddZone(3, x0, y1, vm.TotalWidth, h);
            AddZone(4, x0, y1 + h, w, vm.StubbyHeights);
            AddZone(5, x0, y2, half, h);
            AddZone(6, x0 + half, y2, half, h);
            AddZone(7, xRight, y2, w, h);
        }

        private void AddZone(int segment, double x, double y, double width, double height)
        {
            // Sizes below zero, as when TotalWidth is smaller than Rect.Width, are clamped to 0,
            // because WPF rejects a negative Width or Height.
            Border zone = new Border
            {
                Width = width > 0 ? width : 0,
                Height = height > 0 ? height : 0,
                Background = segment == 0 ? Brushes.LightGreen : (segment == 7 ? Brushes.LightCoral : Brushes.LightGray),
                Tag = segment.ToString()
            };
            Canvas.SetLeft(zone, x);
            Canvas.SetTop(zone, y);
            // Z-index -1 keeps the zones under canvas children that are left at the default
            // z-index of 0.
            Panel.SetZIndex(zone, -1);
            // Only the Start zone begins a run. These lambdas read ViewModel when the event fires,
            // so they use whatever data context is current at that time.
            if (segment == 0)
            {
                zone.MouseDown += (sender, e) => Fire(ViewModel.StartVMFiredCommand, sender, e);
            }
            zone.MouseEnter += (sender, e) => Fire(ViewModel.EnterVMFiredCommand, sender, e);
            zones.Add(zone);
            canv.Children.Add(zone);
        }

        private void Fire(SimpleCommand<object, EventToCommandArgs> command, object sender, MouseEventArgs e)
        {
            if (command != null)
            {
                // The Tag becomes the command parameter: the segment number as a string for zones,
                // or null when the sender is not a FrameworkElement.
                object parameter = sender is FrameworkElement ? ((FrameworkElement)sender).Tag : null;
                command.Execute(new EventToCommandArgs(sender, command, parameter, e));
            }
        }

        /// <summary>
        /// Leaving the path: the space around the zones is segment -1.
        /// </summary>
        private void Outside_MouseEnter(object sender, MouseEventArgs e)
        {
            if (ViewModel != null)
            {
                Fire(ViewModel.EnterVMFiredCommand, sender, e);
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel != null)
            {
                Fire(ViewModel.MouseDownCommand, sender, e);
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves count only while the left button is held, so hovering without drawing sends no
            // MouseMoveCommand.
            if (ViewModel != null && e.LeftButton == MouseButtonState.Pressed)
            {
                Fire(ViewModel.MouseMoveCommand, sender, e);
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel != null)
            {
                Fire(ViewModel.MouseUpCommand, sender, e);
            }
        }
    }
}
