using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic;
using ZALVIRIO.Semantic.Core;

namespace ZALVIRIO.Constants
{
    /// <summary>
    /// Storage record keys. A record of a saved version is named, at fixed width,
    /// <c>e.AAA.&lt;id&gt;.&lt;X&gt;,&lt;Y&gt;,&lt;W&gt;,&lt;H&gt;.&lt;ticks&gt;.jsn</c> (lists <c>e.list.…</c>,
    /// app-source-bound lists <c>e.alist.…</c>): AAA is the semantic action in three base-36 digits,
    /// the id a GUID, X and Y a sign and six digits, W and H six digits, the change time twenty digits of ticks.
    /// With its owner, the key is the path &lt;owner's short id&gt;/&lt;name&gt;.
    /// </summary>
    public static class StorageHelper
    {
        private const string Digits36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const long ActionCodeMask = 0x7FFF;
        public const int EntityKeyLength = 97;

        public static string GetEntityStorageRecordKey(IEntity entity, EntityRef uid)
            => Path.Combine(uid.IdToShortString(), GetEntityStorageRecordKeyWithoutUID(entity));

        public static string GetEntityStorageRecordKeyWithoutUID(IEntity entity)
        {
            string prefix = entity.IsAppSourceBoundList ? "e.alist." : entity.IsList ? "e.list." : "e.";
            Rect r = entity.ZPos.IsEmpty ? new Rect() : entity.ZPos;
            return prefix + ToActionCode(entity.SemanticAction) + "." + Guid.Parse(entity.Id).ToString("D") + "."
                + Signed(r.X) + "," + Signed(r.Y) + "," + Unsigned(r.Width) + "," + Unsigned(r.Height) + "."
                + entity.TLChange.Ticks.ToString("D20", CultureInfo.InvariantCulture) + ".jsn";
        }

        private static string Signed(double value)
        {
            long v = (long)Math.Round(Math.Max(-999999, Math.Min(999999, value)));
            return (v < 0 ? "-" : "+") + Math.Abs(v).ToString("D6", CultureInfo.InvariantCulture);
        }

        private static string Unsigned(double value)
            => ((long)Math.Round(Math.Max(0, Math.Min(999999, value)))).ToString("D6", CultureInfo.InvariantCulture);

        private static string ToActionCode(SemanticActionKinds action)
        {
            long code = (long)action & ActionCodeMask;
            var chars = new char[3];
            for (int i = 2; i >= 0; i--, code /= 36)
                chars[i] = Digits36[(int)(code % 36)];
            return new string(chars);
        }

        /// <summary>The parts of a record name after its prefix: action, id, bounds, ticks; null for a name of another shape.</summary>
        private static string[] GetParts(string recordKey)
        {
            string name = Path.GetFileName(recordKey ?? string.Empty);
            string rest = name.StartsWith("e.alist.") ? name.Substring(8) : name.StartsWith("e.list.") ? name.Substring(7) : name.StartsWith("e.") ? name.Substring(2) : null;
            if (rest == null || !rest.EndsWith(".jsn"))
                return null;
            string[] parts = rest.Substring(0, rest.Length - 4).Split('.');
            if (parts.Length != 4 || parts[0].Length != 3 || parts[1].Length != 36 || parts[2].Length != 29 || parts[3].Length != 20)
                return null;
            return parts;
        }

        public static string GetIdFromStorageRecordKey(string recordKey) => GetParts(recordKey)?[1];

        public static SemanticActionKinds GetSemanticActionFromStorageRecordKey(string recordKey)
        {
            string code = GetParts(recordKey)?[0];
            long value = 0;
            foreach (char c in code ?? string.Empty)
                value = value * 36 + Digits36.IndexOf(char.ToUpperInvariant(c));
            return (SemanticActionKinds)value;
        }

        public static Rect GetBoundsFromStorageRecordKey(this string recordKey)
        {
            string[] b = GetParts(recordKey)?[2].Split(',');
            if (b == null)
                return Rect.Empty;
            double Parse(string s) => double.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return new Rect(Parse(b[0]), Parse(b[1]), Parse(b[2]), Parse(b[3]));
        }

        public static DateTime GetChangeDateFromStorageRecordKey(this string recordKey)
        {
            string ticks = GetParts(recordKey)?[3];
            return ticks == null ? DateTime.MinValue : new DateTime(long.Parse(ticks, CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }
    }

    public static class SpatioTemporalConstants
    {
        /// <summary>All of space the record keys can name, over all of time (Z is ticks).</summary>
        public static Bounds DefaultArea3D { get; } = new Bounds(
            new Vector3D(0, 0, DateTime.MaxValue.Ticks / 2d),
            new Vector3D(2_000_000, 2_000_000, DateTime.MaxValue.Ticks), true);
    }
}
