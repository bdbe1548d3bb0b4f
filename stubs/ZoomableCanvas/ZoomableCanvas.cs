// Stand-in for the ZoomableCanvas panel, which is not served here: the items panel of a list whose children stand
// at their Canvas.Left/Top in content units, shown scaled by Scale and moved by Offset (in scaled units), so that the
// visible part of the content (ActualViewbox) is Offset/Scale wide ActualSize/Scale. When the list's items source is
// one of the program's spatial collections (ISpatialItemsSource), only the items its Query returns for the visible
// part are realized, and they are queried again when the view moves or the source says its answer changed; any other
// source has all its items realized. It does not virtualize beyond that. A child whose Canvas.Left/Top changes is
// arranged again at its new place.
namespace System.Windows.Controls
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using ZALVIRIO.Semantic.Collections;

    public class ZoomableCanvas : VirtualizingPanel
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(nameof(Scale), typeof(double), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(nameof(Offset), typeof(Point), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(new Point(), FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>Whether the canvas is busy bringing its items into view; this stand-in never is.</summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(ZoomableCanvas),
            new FrameworkPropertyMetadata(false));

        private ISpatialItemsSource _source;
        // The number of items the list's container generator knows of, for a source that does not tell of its changes.
        private int _knownCount;

        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public Point Offset { get => (Point)GetValue(OffsetProperty); set => SetValue(OffsetProperty, value); }
        public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

        public Rect ActualViewbox => new Rect(Offset.X / Scale, Offset.Y / Scale, ActualWidth / Scale, ActualHeight / Scale);

        protected override Size MeasureOverride(Size availableSize)
        {
            var generator = ItemContainerGenerator;
            var owner = ItemsControl.GetItemsOwner(this);
            if (generator != null && owner != null)
                Realize(generator, owner);
            foreach (UIElement child in InternalChildren)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        /// <summary>Makes containers for the items to be shown and removes those of the others.</summary>
        private void Realize(IItemContainerGenerator generator, ItemsControl owner)
        {
            Watch(owner.ItemsSource as ISpatialItemsSource);
            int count = owner.Items.Count;
            var wanted = new HashSet<int>(_source == null ? Enumerable.Range(0, count) : _source.Query(ActualViewbox));
            if (_source is ICollection list && !(_source is INotifyCollectionChanged))
            {
                // The query may have added items that the generator has not heard of: the list's view is read again.
                int known = _knownCount;
                if (list.Count != known)
                {
                    _knownCount = list.Count;
                    Dispatcher.BeginInvoke(new Action(owner.Items.Refresh));
                }
                count = Math.Min(count, known);
            }
            wanted.RemoveWhere(i => i < 0 || i >= count);

            for (int i = InternalChildren.Count - 1; i >= 0; i--)
            {
                var position = new GeneratorPosition(i, 0);
                if (wanted.Remove(generator.IndexFromGeneratorPosition(position)))
                    continue;
                generator.Remove(position, 1);
                RemoveInternalChildRange(i, 1);
            }
            foreach (int index in wanted.OrderBy(i => i))
            {
                var position = generator.GeneratorPositionFromIndex(index);
                using (generator.StartAt(position, GeneratorDirection.Forward, true))
                {
                    if (!(generator.GenerateNext(out bool isNew) is UIElement child) || !isNew)
                        continue;
                    InsertInternalChild(position.Index + 1, child);
                    generator.PrepareItemContainer(child);
                }
            }
        }

        /// <summary>Follows the spatial source the list shows, so that the canvas asks it again when its answer changes.</summary>
        private void Watch(ISpatialItemsSource source)
        {
            if (source == _source)
                return;
            if (_source != null)
            {
                _source.QueryInvalidated -= OnQueryInvalidated;
                _source.ExtentChanged -= OnQueryInvalidated;
            }
            _source = source;
            _knownCount = (source as ICollection)?.Count ?? 0;
            if (source != null)
            {
                source.QueryInvalidated += OnQueryInvalidated;
                source.ExtentChanged += OnQueryInvalidated;
            }
        }

        // A larger canvas shows more of the content.
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateMeasure();
        }

        // The source may tell from another thread.
        private void OnQueryInvalidated(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(InvalidateMeasure));

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            // The generator has let go of the containers of items taken away; the panel lets go of them too.
            var position = args.Action == NotifyCollectionChangedAction.Move ? args.OldPosition : args.Position;
            if ((args.Action == NotifyCollectionChangedAction.Remove || args.Action == NotifyCollectionChangedAction.Replace || args.Action == NotifyCollectionChangedAction.Move)
                && args.ItemUICount > 0)
                RemoveInternalChildRange(position.Index, args.ItemUICount);
        }

        // The children stand at their Canvas.Left/Top, which only a Canvas parent is told of: the panel follows them itself.
        private static readonly DependencyPropertyDescriptor[] PositionProperties =
        {
            DependencyPropertyDescriptor.FromProperty(Canvas.LeftProperty, typeof(UIElement)),
            DependencyPropertyDescriptor.FromProperty(Canvas.TopProperty, typeof(UIElement))
        };

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
            foreach (var property in PositionProperties)
            {
                if (visualAdded != null)
                    property.AddValueChanged(visualAdded, OnChildMoved);
                if (visualRemoved != null)
                    property.RemoveValueChanged(visualRemoved, OnChildMoved);
            }
        }

        private void OnChildMoved(object sender, EventArgs e) => InvalidateArrange();

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            foreach (UIElement child in InternalChildren)
            {
                double left = Canvas.GetLeft(child), top = Canvas.GetTop(child);
                child.Arrange(new Rect(new Point(double.IsNaN(left) ? 0 : left, double.IsNaN(top) ? 0 : top), child.DesiredSize));
            }
            RenderTransform = new MatrixTransform(Scale, 0, 0, Scale, -Offset.X, -Offset.Y);
            return arrangeSize;
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize) => null;
    }
}
