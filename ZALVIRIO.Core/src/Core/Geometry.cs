using System;
using System.Windows;

namespace ZALVIRIO.Semantic.Spatial
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A point of the hull analysis, with its number.</summary>
    public struct SuperPoint
    {
        public Vector2 P;
        public int ID;

        public SuperPoint(Vector2 p, int id)
        {
            P = p;
            ID = id;
        }
    }

    /// <summary>A segment from p to q.</summary>
    public struct Segment
    {
        public Vector2 p;
        public Vector2 q;

        /// <summary>Whether the point is one of the segment's ends.</summary>
        public bool Contains(SuperPoint point)
            => (p.X == point.P.X && p.Y == point.P.Y) || (q.X == point.P.X && q.Y == point.P.Y);

        /// <summary>Whether the segment spans the height y.</summary>
        public bool ContainsY(float y) => Math.Min(p.Y, q.Y) <= y && y <= Math.Max(p.Y, q.Y);

        /// <summary>Whether the segment lies lower (at larger y) than the other one, by their middles.</summary>
        public bool IsLowerInY(Segment other) => (p.Y + q.Y) > (other.p.Y + other.q.Y);

        public Point GetCenterAsPoint() => new Point((p.X + q.X) / 2d, (p.Y + q.Y) / 2d);
    }
}
