/*
 * Places points along an Archimedean spiral, r = a·phi, around a center, keeping roughly the same
 * arc length between neighbouring points. Both the gap between turns and the spacing of points
 * grow with width. numberOfItems sets how far the angle runs, in whole turns, not how many points
 * come back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Controls;

//https://stackoverflow.com/a/19998902
//https://social.msdn.microsoft.com/Forums/en-US/09ac7a9c-2a69-4b43-ae8a-8122c2bc5657/wpf-generate-random-points-within-ellipse-2d-charting?forum=wpf
//http://www.techwelkin.com/wpf-creating-scatterplot-chart
//http://www.codeproject.com/Articles/669449/WPF-DrawingVisual-for-High-Performance-Scenarios

namespace System.Windows.DataVisualization
{
    public static class SpiralVisualization
    {
        public static List<Point> GetEqiDistantSpiralPoints(Point centerPosition, int numberOfItems, double width)
        {
            List<Point> points = new List<Point>();


            double w = width;

            int pNum = numberOfItems;
            double pMinDisFrCenter = 2.5 * width;
                double turns = 0;
    
                double angleRes = (double)pNum * 2 * Math.PI;
                // a = width / 4 makes the distance between successive turns 2π·a, about 1.57 times
                // width.
                double a = w / 4;


                turns *= 2.0 * Math.PI;

                // This is the target arc length between points; starting phi at pMaxDis / a also
                // puts the first point pMaxDis from the center.
                double pMaxDis = w * 1.2;
                int i = 0;
                double r_i = 0f;

                // With width 0, a is 0 and the start angle is 0/0 = NaN, so the test fails at once
                // and an empty list is returned.
                for (double phi = pMaxDis / a; phi <= angleRes; phi += 0)
                {
                    r_i = a * phi;
                    double phi_i = phi + turns;

                    double x_i = centerPosition.X + Math.Cos(phi_i) * r_i;
                    double y_i = centerPosition.Y + Math.Sin(phi_i) * r_i;

                    points.Add(new Point(x_i, y_i));
                    // Solves a·d²/2 + r·d = pMaxDis for d, the arc length from phi to phi + d. For
                    // width 10 (a = 2.5, pMaxDis = 12), the first step from phi 4.8, where r is
                    // 12, is about 0.91 radians.
                    double delta = (-2.0 * r_i + Math.Sqrt(4 * r_i * r_i + 8 * a * pMaxDis)) / (2 * a); // ArcLength function
                    phi += delta;
                    i++;

                }

            return points;
        }

    }
}
