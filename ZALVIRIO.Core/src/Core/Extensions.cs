using System;
using System.Collections.Generic;
using System.Windows;

namespace ZALVIRIO
{
    public static class GeometryExtensions
    {
        /// <summary>Whether the rectangle has a real place and size.</summary>
        public static bool IsDefined(this Rect rect) => !rect.IsEmpty && !double.IsNaN(rect.X) && !double.IsNaN(rect.Y) && !double.IsInfinity(rect.Width) && !double.IsInfinity(rect.Height);

        public static Point GetCenter(this Rect rect) => new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

        public static double Distance(this Point from, Point to) => (to - from).Length;

        public static ZALVIRIO.Semantic.Spatial.Vector2 ToVector2(this Point point) => new ZALVIRIO.Semantic.Spatial.Vector2((float)point.X, (float)point.Y);
    }

    public static class FileExtensions
    {
        /// <summary>The file's SHA-256 checksum in hex; false when the file can't be read, or is larger than the threshold and large files are skipped.</summary>
        public static Tuple<bool, string> TryComputeSHAChecksum(this System.IO.FileInfo file, bool skipLargeFiles, long largeFileSizeThreshold)
        {
            try
            {
                if (skipLargeFiles && file.Length > largeFileSizeThreshold)
                    return new Tuple<bool, string>(false, string.Empty);
                using (var stream = file.OpenRead())
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return new Tuple<bool, string>(true, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty));
            }
            catch (Exception exc) when (exc is System.IO.IOException || exc is UnauthorizedAccessException)
            {
                return new Tuple<bool, string>(false, string.Empty);
            }
        }
    }

    public static class EnumerableExtensions
    {
        /// <summary>The element with the smallest key, or default for an empty sequence.</summary>
        public static T MinBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) => Best(source, keySelector, -1);

        /// <summary>The element with the largest key, or default for an empty sequence.</summary>
        public static T MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) => Best(source, keySelector, 1);

        private static T Best<T, TKey>(IEnumerable<T> source, Func<T, TKey> keySelector, int sign)
        {
            var comparer = Comparer<TKey>.Default;
            T best = default;
            TKey bestKey = default;
            bool any = false;
            foreach (var item in source)
            {
                var key = keySelector(item);
                if (!any || sign * comparer.Compare(key, bestKey) > 0)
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
