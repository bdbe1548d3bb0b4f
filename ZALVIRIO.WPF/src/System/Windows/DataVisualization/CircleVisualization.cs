/*
 * Helpers for scattering points inside a circular area. getMatrix sizes a boolean grid from a
 * rectangle, and fillMatrix sets about half of the cells inside a circle to true at random.
 * GetRandomlyDistributedWithinCirclePoints returns a new list of points.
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
    public static class CircleVisualization
    {
        static bool[,] getMatrix(Rect r)
        {
            // The casts truncate, so a 10.7 by 4.2 rectangle gives a 10 by 4 grid.
            bool[,] matrix = new bool[(int)r.Width, (int)r.Height];
            return matrix;
        }

        static void fillMatrix(ref bool[,] matrix, Vector center)
        {
            // The radius comes from the center's X coordinate, so a center at (50, 50) gives
            // radius 50, and the circle reaches the grid's left edge.
            var radius = center.X;

            var rnd = new Random();

            for (int i = 0; i < matrix.GetLength(0); i++)
            {
                for (int j = 0; j < matrix.GetLength(1); j++)
                {
                    // Only cells closer to the center than the radius are written, each becoming
                    // true when NextDouble exceeds 0.5; every other cell keeps its default false.
                    if ((center - new Vector(j, i)).Length < radius)
                        matrix[j, i] = rnd.NextDouble() > .5;
                }
            }
        }

        public static List<Point> GetRandomlyDistributedWithinCirclePoints(
            Point centerPosition, int numberOfItems, double width)
        {
            var distribution = new List<Point>();
            //temporary
            var r = default(Rect);

            return distribution;
        }

    }
}
