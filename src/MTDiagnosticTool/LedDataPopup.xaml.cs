/*
 * Code-behind for a topmost popup window owned by the application's main window. When the window's
 * source is initialized, it lays out one SensorBarControl per sensor bar view model in a grid with
 * one column per sensor bar. Mouse presses below the title bar are swallowed.
 */
using Cinch;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;

namespace MTDiagnosticTool
{
    [PopupNameToViewLookupKeyMetadata("LedDataPopup", typeof(LedDataPopup))]
    public partial class LedDataPopup : MetroWindow
    {
        public LedDataPopup()
        {
            // The Telerik application-wide theme is set before InitializeComponent runs, so it is
            // in place when the XAML creates its controls.
            StyleManager.ApplicationTheme = new Windows8Theme();
            this.Owner = Application.Current.MainWindow;

            InitializeComponent();
            Topmost = true;
            this.MouseDown += LedDataPopup_MouseDown;

            // The grid is built when the window's native source is initialized, not in the
            // constructor, and only if the DataContext is a LEDDataPopupViewModel; otherwise the
            // window shows no bars.
            this.SourceInitialized += (x, y) =>
            {
                var vm = DataContext as LEDDataPopupViewModel;
                if (vm == null)
                    return;
                Grid grid = new Grid();
                grid.RenderTransformOrigin = new Point(0.5, 0.5);
                // A Clockwise LEDOrientation mirrors the bars horizontally around the grid centre; any
                // other value leaves them unmirrored.
                grid.RenderTransform = (vm.Settings.LEDOrientation == LEDOrientation.Clockwise) ? (Transform)new ScaleTransform(-1, 1) : new ScaleTransform(1, 1);
                // A single star row takes all the height the grid is given.
                RowDefinition row = new RowDefinition() { Height = new GridLength(25, GridUnitType.Star) };
                grid.RowDefinitions.Add(row);   // only using one row

                //create columns
                // One equal-width star column per sensor bar, so four bars each get a quarter of
                // the width.
                for (int i = 0; i < vm.SensorBars.Count; i++)
                {
                    ColumnDefinition col = new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) };
                    grid.ColumnDefinitions.Add(col);
                }
                // The bar grid goes into row 1 of LayoutRoot, below whatever occupies row 0.
                Grid.SetRow(grid, 1);
                LayoutRoot.Children.Add(grid);
                foreach (var bar in vm.SensorBarsVM)
                {
                    var sbc = new SensorBarControl()
                    {
                        DataContext = bar
                    };
                    Grid.SetRow(sbc, 1);
                    // Each bar's Id picks its column, so Ids 0 to 3 fill four columns left to
                    // right before any mirroring; an Id past the last column lands in the last
                    // one.
                    Grid.SetColumn(sbc, bar.Id);
                    grid.Children.Add(sbc);
                }
            };
        }

        void LedDataPopup_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Presses below the title bar height are marked handled so they stop routing; presses
            // on the title bar are left for the window to handle.
            if (Mouse.GetPosition(this).Y > TitlebarHeight)
                e.Handled = true;
        }
    }
}
