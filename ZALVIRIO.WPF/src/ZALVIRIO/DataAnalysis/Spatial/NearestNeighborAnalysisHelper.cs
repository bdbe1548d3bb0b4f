using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ZALVIRIO.DataAnalysis.Spatial {
    /// <summary>
    /// Ranks points or rectangles by distance from a query point or rectangle, with the closest
    /// first.
    /// </summary>
    public static class NearestNeighborAnalysisHelper {

        #region Methods

        /// <summary>
        /// Every input point is returned, so an empty list gives an empty result; OrderBy is
        /// stable, so ties keep their input order.
        /// </summary>
        public static List<NearestResult> GetNearestPoint(Point point, List<Point> points) {  // This polymorphic method sorsts results by closest match.

            List<NearestResult> lr = new List<NearestResult>();

            foreach (Point p in points) {
                NearestResult r = new NearestResult();
                r.Point = p;
                r.Distance = point.Distance(p);
                lr.Add(r);
            }

            var fir = lr.OrderBy(n => n.Distance).ToList();  // first is the closest!
            return fir;
        }

        /// <summary>
        /// The range is inclusive, so a point exactly range away is kept.
        /// </summary>
        public static List<NearestResult> GetNearestPoint(Point point, List<Point> points, double range) {
            List<NearestResult> lr = new List<NearestResult>();

            foreach (Point p in points) {
                NearestResult r = new NearestResult();
                r.Point = p;
                r.Distance = point.Distance(p);

                if (r.Distance <= range) {
                    lr.Add(r);
                }
            }

            var fir = lr.OrderBy(n => n.Distance).ToList();  // first is the result.
            return fir;
        }

        public static List<NearestResult> GetNearestRectangle(Point point, List<Rect> rects) {  // This polymorphic method sorsts results by closest match.

            List<NearestResult> rectLst = new List<NearestResult>();

            foreach (Rect r in rects) {
                NearestResult rslt = new NearestResult();
                rslt.Rect = r;
                // Distance is to the nearest edge and is 0 when the point lies inside the
                // rectangle.
                rslt.Distance = Distance(point, r);
                rectLst.Add(rslt);
            }

            var res = rectLst.OrderBy(n => n.Distance).ToList();  // first is the closest!
            return res;
        }

        /// <summary>
        /// Only rectangles within range of the point are kept, range inclusive, sorted closest
        /// first.
        /// </summary>
        public static List<NearestResult> GetNearestRectangle(Point point, List<Rect> rects, double range) {  // This polymorphic method sorsts results by closest match.

            List<NearestResult> rectLst = new List<NearestResult>();

            foreach (Rect r in rects) {
                NearestResult rslt = new NearestResult();
                rslt.Rect = r;
                rslt.Distance = Distance(point, r);

                if (rslt.Distance <= range) {
                    rectLst.Add(rslt);
                }
            }

            var res = rectLst.OrderBy(n => n.Distance).ToList();  // first is the result
            return res;
        }

        /// <summary>
        /// Compares whole rectangles, so overlapping ones get distance 0 and come first.
        /// </summary>
        public static List<NearestResult> GetNearestRectangle(Rect rect, List<Rect> rects) {  // This polymorphic method sorsts results by closest match.

            List<NearestResult> rectLst = new List<NearestResult>();

            foreach (Rect r in rects) {
                NearestResult rslt = new NearestResult();
                rslt.Rect = r;
                rslt.Distance = Distance(rect, r);
                rectLst.Add(rslt);
            }

            var res = rectLst.OrderBy(n => n.Distance).ToList();  // first is the closest!
            return res;
        }

        public static List<NearestResult> GetNearestRectangle(Rect rect, List<Rect> rects, double range) {  // This polymorphic method sorsts results by closest match.

            List<NearestResult> rectLst = new List<NearestResult>();

            foreach (Rect r in rects) {
                NearestResult rslt = new NearestResult();
                rslt.Rect = r;
                rslt.Distance = Distance(rect, r);

                if (rslt.Distance <= range) {
                    rectLst.Add(rslt);
                }
            }

            var res = rectLst.OrderBy(n => n.Distance).ToList();  // first is closest result in the list.
            return res;
        }

        #endregion Methods

        #region Rect Extetions

        public static double Distance(this Rect rect, Point point) {
            // Each axis gap is clamped at 0. For a rect at (0,0) sized 10x10 and the point
            // (13,14), dx = 3, dy = 4 and the distance is 5.
            double dx = Math.Max(0, Math.Max(rect.Left - point.X, point.X - rect.Right));
            double dy = Math.Max(0, Math.Max(rect.Top - point.Y, point.Y - rect.Bottom));
            double distance = Math.Sqrt(dx * dx + dy * dy);

            return distance;
        }

        /// <summary>
        /// Swaps the arguments so both call orders give the same result.
        /// </summary>
        public static double Distance(this Point point, Rect rect) {  // This Polymorphic Rect flavor can be used as well.
            return Distance(rect, point);
        }

        //To find the distance between two Rects
        public static double Distance(this Rect a, Rect b) {
            //rects overlap horizontally
            if (a.X < b.Right && b.X < a.Right) {
                //rects overlap vertically as well, so they intersect
                if (a.Y < b.Bottom && b.Y < a.Bottom) {
                    // Overlap tests use strict <, so rectangles that only touch fall through to a
                    // gap branch that returns 0.
                    return 0;
                } else if (a.Y > b.Y) {
                    //b rect is above a rect
                    return a.Y - b.Bottom; //distance between b 's bottm surface to a 's top. simple arethmatic calculation
                } else {
                    //b rect is below a rect
                    return b.Y - a.Bottom; //distance between b 's top surface to a 's bottom. simple arethmatic calculation
                }
            }

            else if (a.Y < b.Bottom && b.Y < a.Bottom) {
                //rects overlap vertically
                if (a.X > b.X) {
                    //b rect is on the left of a rect
                    return a.X - b.Right; //distance between b 's right to a 's left .
                } else {
                    //b rect is on the right of a rect
                    return b.X - a.Right; //distance between b 's left to a 's right.
                }
            } else {
                //All rectangles are diagonal to each other
                if (a.X > b.X) {
                    // In the diagonal cases the two nearest corners are measured. For a at (20,20)
                    // and b at (0,0) sized 10x10, the corners are (20,20) and (10,10), about 14.14
                    // apart.
                    if (a.Y > b.Y) {
                        Point p = new Point(a.X, a.Y);
                        Point q = new Point(b.Right, b.Bottom);
                        return p.Distance(q);
                    } else {
                        Point p = new Point(a.X, a.Bottom);
                        Point q = new Point(b.Right, b.Y);
                        return p.Distance(q);
                    }
                } else if (a.Y > b.Y) {
                    Point p = new Point(a.Right, a.Y);
                    Point q = new Point(b.X, b.Bottom);
                    return p.Distance(q);
                } else {
                    Point p = new Point(a.Right, a.Bottom);
                    Point q = new Point(b.X, b.Y);
                    return p.Distance(q);
                }
            }
        }

        #endregion Rect Extentions
    }

    /// <summary>
    /// The point overloads fill only Point and the rectangle overloads fill only Rect; the other
    /// field keeps its default value.
    /// </summary>
    public class NearestResult {

        public Point Point { get; set; }
        public Rect Rect { get; set; }
        public double Distance { get; set; }
    }
}
