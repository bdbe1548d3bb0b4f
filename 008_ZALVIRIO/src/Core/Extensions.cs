using System;
using System.Collections.Generic;
using System.Windows;

namespace ZALVIRIO
{
    public static class GeometryExtensions
    {
        public static Point GetCenter(this Rect rect) => new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
    }

    public static class EnumerableExtensions
    {
        /// <summary>The element with the largest key, or default for an empty sequence.</summary>
        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var comparer = Comparer<TKey>.Default;
            T best = default;
            TKey bestKey = default;
            bool any = false;
            foreach (var item in source)
            {
                var key = keySelector(item);
                if (!any || comparer.Compare(key, bestKey) > 0)
                {
                    best = item;
                    bestKey = key;
                    any = true;
                }
            }
            return best;
        }
    }
}
