/*
 * Stores items by rectangle in a quadtree and answers area queries sorted by descending priority.
 * Each item sits in the deepest node whose bounds wholly contain its rect, and _nodeOf remembers
 * that node so Remove and re-Insert find it without a search. Queries walk only nodes that meet
 * the query rect, filter their entries, then sort the matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ZALVIRIO.Collections.Generic;

namespace ZALVIRIO.Collections.Generic
{
    public interface IPriorityQuadTree<T> : IEnumerable<T>
    {
        void Insert(T item, Rect bounds, double priority);
        bool Remove(T item);
        IEnumerable<T> GetItemsInside(Rect bounds);
        IEnumerable<T> GetItemsIntersecting(Rect bounds);
    }

}

namespace System.Collections.Generic
{
    /// <summary>
    /// A quadtree of items with bounds and a priority. Queries return the items inside or intersecting a rect,
    /// highest priority first.
    /// </summary>
    public class PriorityQuadTree<T> : IPriorityQuadTree<T>
    {
        private const int NodeCapacity = 16;
        /// <summary>
        /// Node width halves per level, so from the root's 2^31 a depth-24 node is 128 units wide
        /// and never splits further.
        /// </summary>
        private const int MaxDepth = 24;
        /// <summary>
        /// The root spans -2^30 to 2^30 on both axes; rects reaching past it fit no child and stay
        /// in the root.
        /// </summary>
        private const double Half = 1 << 30;

        private class Entry
        {
            public T Item;
            public Rect Bounds;
            public double Priority;
        }

        private class Node
        {
            public readonly Rect Bounds;
            public readonly List<Entry> Entries = new List<Entry>();
            public Node[] Children;
            public Node(Rect bounds) => Bounds = bounds;
        }

        private readonly Node _root = new Node(new Rect(-Half, -Half, 2 * Half, 2 * Half));
        private readonly Dictionary<T, Node> _nodeOf = new Dictionary<T, Node>();

        public void Insert(T item, Rect bounds, double priority)
        {
            // Inserting an item again replaces its earlier bounds and priority instead of adding a
            // second entry.
            Remove(item);
            Insert(_root, new Entry { Item = item, Bounds = bounds, Priority = priority }, 0);
        }

        private void Insert(Node node, Entry entry, int depth)
        {
            while (true)
            {
                // A full leaf splits before the new entry is placed, so a leaf holds 16 entries
                // and the 17th triggers a split.
                if (node.Children == null && node.Entries.Count >= NodeCapacity && depth < MaxDepth)
                    Split(node, depth);
                // Quadrants share edges and containment is inclusive, so a rect on a shared edge
                // goes to the first fitting child in top-left, top-right, bottom-left,
                // bottom-right order; entries fitting no child stay here.
                Node child = node.Children?.FirstOrDefault(c => Contains(c.Bounds, entry.Bounds));
                if (child == null)
                {
                    node.Entries.Add(entry);
                    _nodeOf[entry.Item] = node;
                    return;
                }
                node = child;
                depth++;
            }
        }

        private void Split(Node node, int depth)
        {
            Rect b = node.Bounds;
            double w = b.Width / 2, h = b.Height / 2;
            node.Children = new[]
            {
                new Node(new Rect(b.X, b.Y, w, h)), new Node(new Rect(b.X + w, b.Y, w, h)),
                new Node(new Rect(b.X, b.Y + h, w, h)), new Node(new Rect(b.X + w, b.Y + h, w, h))
            };
            var entries = node.Entries.ToList();
            node.Entries.Clear();
            foreach (var entry in entries)
                Insert(node, entry, depth);
        }

        /// <summary>
        /// Empty inner rects never fit, so items inserted with Rect.Empty stay in the root and
        /// never match GetItemsInside.
        /// </summary>
        private static bool Contains(Rect outer, Rect inner)
            => !inner.IsEmpty && inner.Left >= outer.Left && inner.Top >= outer.Top && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

        public bool Remove(T item)
        {
            if (item == null || !_nodeOf.TryGetValue(item, out var node))
                return false;
            _nodeOf.Remove(item);
            node.Entries.RemoveAll(e => EqualityComparer<T>.Default.Equals(e.Item, item));
            return true;
        }

        public IEnumerable<T> GetItemsInside(Rect bounds) => Query(bounds, e => Contains(bounds, e.Bounds));

        public IEnumerable<T> GetItemsIntersecting(Rect bounds) => Query(bounds, e => e.Bounds.IntersectsWith(bounds));

        private IEnumerable<T> Query(Rect bounds, Func<Entry, bool> match)
        {
            var found = new List<Entry>();
            var pending = new Stack<Node>();
            pending.Push(_root);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                found.AddRange(node.Entries.Where(match));
                if (node.Children != null)
                    foreach (var child in node.Children.Where(c => c.Bounds.IntersectsWith(bounds)))
                        pending.Push(child);
            }
            // Results are a finished list, so later changes to the tree don't alter them; equal
            // priorities keep traversal order.
            return found.OrderByDescending(e => e.Priority).Select(e => e.Item).ToList();
        }

        public IEnumerator<T> GetEnumerator() => _nodeOf.Keys.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
