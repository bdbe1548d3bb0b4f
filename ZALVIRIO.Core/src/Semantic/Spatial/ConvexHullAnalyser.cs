/*
 * Finds the sides of the convex hull of a point set by brute force. Each point is wrapped with a
 * sequential id, and every ordered pair of distinct points becomes a candidate segment. A
 * candidate is kept only when no other point lies to its left beyond a small tolerance. The
 * constructor only loads points, and Calculate must be called to get results.
 * TryIdentifyTopSegment then picks, from such a segment list, the one touching the smallest Y of
 * the given points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZALVIRIO.Semantic.Spatial
{
    public class ConvexHullAnalyser
    {
        private List<SuperPoint> m_pointsList = new List<SuperPoint>();
        private List<Segment> m_segments = new List<Segment>();
        /// <summary>
        /// Incremented before each use, so the first point gets id 1.
        /// </summary>
        private int m_pID = 0;

        public ConvexHullAnalyser(List<Point> points)
        {
            foreach(var point in points)
            {
                AddSuperPoint(point);
            }
        }

        private void AddSuperPoint(Vector2 point)
        {
            m_pID++;

            var sp = new SuperPoint(point, m_pID);

            m_pointsList.Add(sp);
        }

        private void AddSuperPoint(Point point)
        {
            var p = new Vector2((float)point.X, (float)point.Y);

            m_pID++;

            var sp = new SuperPoint(p, m_pID);

            m_pointsList.Add(sp);
        }

        /// <summary>
        /// Returns null when no points were loaded. Otherwise it builds all n*(n-1) directed
        /// segments and then filters them, so the work grows with the cube of the point count.
        /// </summary>
        public List<Segment>Calculate()
        {
            List<Segment> leftEdge=null;

            if (m_pointsList.Count > 0)
            {
                InitOrderdPoints();
                leftEdge = Compute();

            }

            return leftEdge;
        }

        /// <summary>
        /// A single segment is returned directly. Otherwise a result is found only when exactly two
        /// segments report spanning the minimum Y, and the one IsLowerInY favours wins. Any other
        /// count leaves segment as a new Segment and returns false.
        /// </summary>
        public bool TryIdentifyTopSegment(List<Segment>segments,List<Point>points,out Segment segment)
        {
            bool result = false;
            segment = new Segment();

            var minY = points.Min(p => p.Y);

            if (segments.Count == 1)
            {
                segment = segments.FirstOrDefault();
                result = true;
            }
            else
            {
                List<Segment>adecuateSegments=new List<Segment>();

                foreach(var s in segments)
                {
                    if (s.ContainsY((float)minY))
                    {
                        adecuateSegments.Add(s);
                    }

                }

                if (adecuateSegments.Count == 2)
                {
                    var first = adecuateSegments.First();
                    var last = adecuateSegments.Last();

                    if (first.IsLowerInY(last))
                    {
                        segment = first;
                        result = true;
                    }
                    else
                    {
                        segment = last;
                        result = true;
                    }
                }
            }

        

            return result;

        }

        
        private List<Segment> Compute()
        {
            List<Segment> visibleEdges = new List<Segment>();

            foreach (Segment segmentToProcess in m_segments)
            {
                if (isEdge(m_pointsList, segmentToProcess))
                    visibleEdges.Add(segmentToProcess);
            }


          

            return visibleEdges;
        }

        /// <summary>
        /// A segment qualifies when every point it does not contain sits on or to the right of it,
        /// within tolerance.
        /// </summary>
        private bool isEdge(List<SuperPoint> processingPoints, Segment edge)
        {
            //Check if all left
            for (int i = 0; i < processingPoints.Count; i++)
            {
                if (!edge.Contains(processingPoints[i]))
                {

                    if (isLeft(edge, processingPoints[i].P))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private bool isLeft(Segment segment, Vector2 r)
        {
            float area = 0;
            float x1, y1, x2, y2, x, y = 0;

            x1 = segment.p.X;
            y1 = segment.p.Y;
            x2 = segment.q.X;
            y2 = segment.q.Y;
            x = r.X;
            y = r.Y;

            // Twice the signed area of triangle p, q, r, i.e. the cross product (q - p) x (r - p);
            // e.g. p=(0,0), q=(10,0), r=(5,3) gives 30, so r is left.
            area = x2 * y - y2 * x - x1 * (y - y2) + y1 * (x - x2);
            
            // Values up to 1 count as not left, so nearly collinear points do not disqualify an
            // edge; r=(5,0.05) with the same p and q gives 0.5.
            if (area <= 1)
                return false;
            else
                return true;

        }

        /// <summary>
        /// Both directions of each pair are added, so only the orientation that has the other
        /// points on its right survives isEdge.
        /// </summary>
        private void InitOrderdPoints()
        {
            for (int i = 0; i < m_pointsList.Count - 0; i++)
            {
                for (int j = 0; j < m_pointsList.Count; j++)
                {
                    if (i != j)
                    {
                        Segment currentSegment;
                        currentSegment = new Segment();

                        Vector2 p = m_pointsList[i].P;
                        Vector2 q = m_pointsList[j].P;
                        currentSegment.p = p;
                        currentSegment.q = q;
                        m_segments.Add(currentSegment);

                    }
                }
            }
        }
    }
}
