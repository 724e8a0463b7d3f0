// Stand-in for Telerik's RadChart: a plain control (a renderer is not rebuilt) that keeps the
// items it is given and the zoom selection of its chart area.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Telerik.Windows.Controls.Charting;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    public class RadChart : Control
    {
        public RadChart()
        {
            DefaultView = new ChartDefaultView();
        }

        public ChartDefaultView DefaultView { get; private set; }

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(RadChart));

        /// <summary>
        /// The values the chart shows.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
    }
}

namespace Telerik.Windows.Controls.Charting
{
    public class ChartDefaultView
    {
        public ChartDefaultView()
        {
            ChartArea = new ChartArea();
        }

        public ChartArea ChartArea { get; private set; }
    }

    public class ChartArea
    {
        public ChartArea()
        {
            ZoomScrollSettingsX = new ZoomScrollSettings();
            ZoomScrollSettingsY = new ZoomScrollSettings();
        }

        public ZoomScrollSettings ZoomScrollSettingsX { get; private set; }

        public ZoomScrollSettings ZoomScrollSettingsY { get; private set; }
    }

    /// <summary>
    /// The visible part of an axis, as fractions of its whole length (0 to 1 shows all of it).
    /// </summary>
    public class ZoomScrollSettings
    {
        public ZoomScrollSettings()
        {
            RangeEnd = 1;
        }

        public double RangeStart { get; private set; }

        public double RangeEnd { get; private set; }

        public void SetSelectionRange(double rangeStart, double rangeEnd)
        {
            RangeStart = rangeStart;
            RangeEnd = rangeEnd;
        }
    }
}
