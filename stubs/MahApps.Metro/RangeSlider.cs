// Stand-in for MahApps.Metro's RangeSlider: a horizontal track with a lower thumb, an upper thumb
// and a central thumb between them that moves both; it raises the thumbs' drag events.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public class RangeSlider : FrameworkElement
    {
        private const double ThumbWidth = 10;

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RangeSlider), new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty LowerValueProperty =
            DependencyProperty.Register("LowerValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty UpperValueProperty =
            DependencyProperty.Register("UpperValue", typeof(double), typeof(RangeSlider),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private readonly Border track = new Border { Height = 4, Background = Brushes.LightGray };
        private readonly Thumb lowerThumb = new Thumb { Width = ThumbWidth };
        private readonly Thumb centralThumb = new Thumb { Height = 8, Opacity = 0.6 };
        private readonly Thumb upperThumb = new Thumb { Width = ThumbWidth };
        private readonly VisualCollection children;

        public RangeSlider()
        {
            children = new VisualCollection(this) { track, centralThumb, lowerThumb, upperThumb };

            lowerThumb.DragDelta += (sender, e) => LowerValue = Clamp(LowerValue + ToValue(e.HorizontalChange), Minimum, UpperValue);
            lowerThumb.DragCompleted += (sender, e) => LowerThumbDragCompleted?.Invoke(this, e);

            upperThumb.DragDelta += (sender, e) => UpperValue = Clamp(UpperValue + ToValue(e.HorizontalChange), LowerValue, Maximum);
            upperThumb.DragCompleted += (sender, e) => UpperThumbDragCompleted?.Invoke(this, e);

            centralThumb.DragStarted += (sender, e) => CentralThumbDragStarted?.Invoke(this, e);
            centralThumb.DragDelta += (sender, e) =>
            {
                // The range keeps its width and stops at either end.
                double change = Clamp(ToValue(e.HorizontalChange), Minimum - LowerValue, Maximum - UpperValue);
                LowerValue += change;
                UpperValue += change;
                CentralThumbDragDelta?.Invoke(this, e);
            };
            centralThumb.DragCompleted += (sender, e) => CentralThumbDragCompleted?.Invoke(this, e);
        }

        public event DragStartedEventHandler CentralThumbDragStarted;

        public event DragDeltaEventHandler CentralThumbDragDelta;

        public event DragCompletedEventHandler CentralThumbDragCompleted;

        public event DragCompletedEventHandler LowerThumbDragCompleted;

        public event DragCompletedEventHandler UpperThumbDragCompleted;

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double LowerValue
        {
            get { return (double)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public double UpperValue
        {
            get { return (double)GetValue(UpperValueProperty); }
            set { SetValue(UpperValueProperty, value); }
        }

        protected override int VisualChildrenCount
        {
            get { return children.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return children[index];
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in children)
            {
                child.Measure(availableSize);
            }
            double width = double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width;
            return new Size(width, 20);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double height = finalSize.Height;
            double lower = ToPosition(LowerValue, finalSize.Width);
            double upper = ToPosition(UpperValue, finalSize.Width) + ThumbWidth;
            track.Arrange(new Rect(ThumbWidth / 2, (height - track.Height) / 2, Math.Max(0, finalSize.Width - ThumbWidth), track.Height));
            centralThumb.Arrange(new Rect(lower + ThumbWidth, (height - centralThumb.Height) / 2, Math.Max(0, upper - lower - ThumbWidth), centralThumb.Height));
            lowerThumb.Arrange(new Rect(lower, 0, ThumbWidth, height));
            upperThumb.Arrange(new Rect(upper, 0, ThumbWidth, height));
            return finalSize;
        }

        private double ToPosition(double value, double width)
        {
            double range = Maximum - Minimum;
            return range <= 0 ? 0 : (value - Minimum) / range * Math.Max(0, width - 2 * ThumbWidth);
        }

        private double ToValue(double pixels)
        {
            double usable = ActualWidth - 2 * ThumbWidth;
            return usable <= 0 ? 0 : pixels / usable * (Maximum - Minimum);
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }
}
