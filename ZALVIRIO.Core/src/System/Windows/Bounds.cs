using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Media.Media3D
{
    /// <summary>An axis-aligned box in space and time: X and Y are a place, Z is time in ticks.</summary>
    public class Bounds
    {
        public Point3D Center { get; }
        public Vector3D Size { get; }

        public Bounds(Vector3D center, Vector3D size, bool isCentered)
        {
            Center = isCentered ? (Point3D)center : (Point3D)(center + size / 2);
            Size = size;
        }

        public Point3D Location => Center - Size / 2;
        public Point3D Max => Center + Size / 2;
        public double SizeX => Size.X;
        public double SizeY => Size.Y;
        public DateTime TLChange => new DateTime((long)Math.Max(0, Math.Min(DateTime.MaxValue.Ticks, Location.Z)));

        public bool Intersects(Bounds other)
            => Location.X <= other.Max.X && other.Location.X <= Max.X
            && Location.Y <= other.Max.Y && other.Location.Y <= Max.Y
            && Location.Z <= other.Max.Z && other.Location.Z <= Max.Z;

        public bool Contains(Bounds other)
            => Location.X <= other.Location.X && other.Max.X <= Max.X
            && Location.Y <= other.Location.Y && other.Max.Y <= Max.Y
            && Location.Z <= other.Location.Z && other.Max.Z <= Max.Z;
    }

    public static class BoundsExtensions
    {
        public static Rect ToRect(this Bounds bounds) => new Rect(bounds.Location.X, bounds.Location.Y, bounds.SizeX, bounds.SizeY);

        /// <summary>The rect at the moment z, with no depth.</summary>
        public static Rect3D ToRect3D(this Rect rect, double z) => new Rect3D(rect.X, rect.Y, z, rect.Width, rect.Height, 0);

        public static Bounds ToBounds(this Rect3D rect)
            => new Bounds(new Vector3D(rect.X, rect.Y, rect.Z), new Vector3D(rect.SizeX, rect.SizeY, rect.SizeZ), false);
    }

    /// <summary>
    /// A loose octree of items with bounds. Each node's box is widened by the looseness, an item goes to the
    /// smallest node whose loose box holds it, and a node splits when it holds more than a few items.
    /// </summary>
    public class BoundsOctree<T>
    {
        private const int NodeCapacity = 8;

        private class Node
        {
            public Point3D Center;
            public double Size;
            public Bounds Loose;
            public readonly List<KeyValuePair<T, Bounds>> Items = new List<KeyValuePair<T, Bounds>>();
            public Node[] Children;
        }

        private readonly double _minNodeSize;
        private readonly double _looseness;
        private readonly Node _root;
        private readonly List<KeyValuePair<T, Bounds>> _outside = new List<KeyValuePair<T, Bounds>>();

        public Bounds DefaultArea { get; set; }

        public BoundsOctree(float initialWorldSize, Point3D initialWorldPos, float minNodeSize, float looseness)
        {
            _minNodeSize = minNodeSize;
            _looseness = Math.Max(1, Math.Min(2, looseness));
            _root = CreateNode(initialWorldPos, initialWorldSize);
        }

        private Node CreateNode(Point3D center, double size)
        {
            double loose = size * _looseness;
            return new Node { Center = center, Size = size, Loose = new Bounds(new Vector3D(center.X, center.Y, center.Z), new Vector3D(loose, loose, loose), true) };
        }

        public IEnumerable<T> AllItems => All(_root).Concat(_outside).Select(i => i.Key);

        private static IEnumerable<KeyValuePair<T, Bounds>> All(Node node)
            => node.Items.Concat(node.Children?.SelectMany(All) ?? Enumerable.Empty<KeyValuePair<T, Bounds>>());

        public void Add(T item, Bounds bounds)
        {
            var entry = new KeyValuePair<T, Bounds>(item, bounds);
            if (!_root.Loose.Contains(bounds))
            {
                _outside.Add(entry);
                return;
            }
            Node node = _root;
            while (true)
            {
                if (node.Children == null && node.Items.Count >= NodeCapacity && node.Size / 2 >= _minNodeSize)
                    Split(node);
                Node child = node.Children?.FirstOrDefault(c => c.Loose.Contains(bounds));
                if (child == null)
                {
                    node.Items.Add(entry);
                    return;
                }
                node = child;
            }
        }

        private void Split(Node node)
        {
            double quarter = node.Size / 4;
            node.Children = (from dx in new[] { -1, 1 } from dy in new[] { -1, 1 } from dz in new[] { -1, 1 }
                             select CreateNode(new Point3D(node.Center.X + dx * quarter, node.Center.Y + dy * quarter, node.Center.Z + dz * quarter), node.Size / 2)).ToArray();
            var items = node.Items.ToList();
            node.Items.Clear();
            foreach (var item in items)
            {
                Node child = node.Children.FirstOrDefault(c => c.Loose.Contains(item.Value));
                (child ?? node).Items.Add(item);
            }
        }

        public IEnumerable<T> GetColliding(Bounds checkBounds)
        {
            var found = _outside.Where(i => i.Value.Intersects(checkBounds)).Select(i => i.Key).ToList();
            var pending = new Stack<Node>();
            pending.Push(_root);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (!node.Loose.Intersects(checkBounds))
                    continue;
                found.AddRange(node.Items.Where(i => i.Value.Intersects(checkBounds)).Select(i => i.Key));
                if (node.Children != null)
                    foreach (var child in node.Children)
                        pending.Push(child);
            }
            return found;
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>A dispatcher timer that ticks at a fixed step.</summary>
    public class FixedStepDispatcherTimer
    {
        private readonly DispatcherTimer _timer;

        public FixedStepDispatcherTimer(TimeSpan interval)
        {
            _timer = new DispatcherTimer { Interval = interval };
            _timer.Tick += (o, e) => Tick?.Invoke(this, e);
        }

        public event EventHandler Tick;
        public void Start() => _timer.Start();
        public void Stop() => _timer.Stop();
    }
}
