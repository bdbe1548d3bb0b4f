// Stand-in for the ZoomableCanvas panel, which is not served here: a canvas whose children stand at their
// Canvas.Left/Top in content units, shown scaled by Scale and moved by Offset (in scaled units), so that the
// visible part of the content (ActualViewbox) is Offset/Scale wide ActualSize/Scale. It does not virtualize.
namespace System.Windows.Controls
{
    using System.Windows.Media;

    public class ZoomableCanvas : Canvas
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(nameof(Scale), typeof(double), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(nameof(Offset), typeof(Point), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>Whether the canvas is busy bringing its items into view; this stand-in never is.</summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(false));

        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public Point Offset { get => (Point)GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        public Rect ActualViewbox => new Rect(Offset.X / Scale, Offset.Y / Scale, ActualWidth / Scale, ActualHeight / Scale);

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                double left = GetLeft(child), top = GetTop(child);
                child.Arrange(new Rect(new Point(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top), child.DesiredSize));
            }
            RenderTransform = new MatrixTransform(Scale, 0, 0, Scale, -Offset.X, -Offset.Y);
            return arrangeSize;
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize) => null;
    }
}
