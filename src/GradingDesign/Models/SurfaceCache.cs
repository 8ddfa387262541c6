/*
 * Indexes a triangulated surface in memory so elevations can be sampled quickly. AddTriangle
 * shifts each triangle by the first point's X and Y and stores it in a flat list. It also
 * registers the triangle in every 2-unit grid cell its bounding box touches. GetElevationAt
 * applies the same shift, looks only in the cell holding the query point, and interpolates Z on
 * the first triangle there that contains it. NaN comes back before any triangle is added or where
 * no triangle covers the point.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace GradingDesign.Models
{
    public struct TriangleFast
    {
        public double AX, AY, AZ;
        public double BX, BY, BZ;
        public double CX, CY, CZ;
        public double MinX, MaxX, MinY, MaxY;

        public TriangleFast(double ax, double ay, double az,
                            double bx, double by, double bz,
                            double cx, double cy, double cz)
        {
            AX = ax; AY = ay; AZ = az;
            BX = bx; BY = by; BZ = bz;
            CX = cx; CY = cy; CZ = cz;

            MinX = Math.Min(ax, Math.Min(bx, cx));
            MaxX = Math.Max(ax, Math.Max(bx, cx));
            MinY = Math.Min(ay, Math.Min(by, cy));
            MaxY = Math.Max(ay, Math.Max(by, cy));
        }

        /// <summary>
        /// Determines if a point is contained inside the triangle using fast barycentric coordinates.
        /// </summary>
        public bool Contains2D(double x, double y)
        {
            // The bounding-box test rejects far points before any division is done.
            if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;

            double det = (BY - CY) * (AX - CX) + (CX - BX) * (AY - CY);
            // Nearly collinear triangles have almost no area and never report containing a point.
            if (Math.Abs(det) < 1e-12) return false;

            double w1 = ((BY - CY) * (x - CX) + (CX - BX) * (y - CY)) / det;
            double w2 = ((CY - AY) * (x - CX) + (AX - CX) * (y - CY)) / det;
            double w3 = 1.0 - w1 - w2;

            // The -0.001 tolerance counts points on or just past an edge as inside, so a point on
            // an edge shared by two triangles is not lost to rounding.
            return (w1 >= -0.001 && w2 >= -0.001 && w3 >= -0.001);
        }

        /// <summary>
        /// Performs linear interpolation of Z inside the triangle.
        /// </summary>
        public double GetZ(double x, double y)
        {
            // Containment is not checked here, so this should follow a true Contains2D; for a
            // point outside, it extends the triangle's plane. At vertex A the weights are 1, 0, 0,
            // giving AZ.
            double det = (BY - CY) * (AX - CX) + (CX - BX) * (AY - CY);
            double w1 = ((BY - CY) * (x - CX) + (CX - BX) * (y - CY)) / det;
            double w2 = ((CY - AY) * (x - CX) + (AX - CX) * (y - CY)) / det;
            double w3 = 1.0 - w1 - w2;

            return w1 * AZ + w2 * BZ + w3 * CZ;
        }
    }

    public class SurfaceCache
    {
        /// <summary>
        /// Keys come from GetKey, and a triangle spanning several cells appears in each of their
        /// lists.
        /// </summary>
        private readonly Dictionary<long, List<TriangleFast>> _grid = new Dictionary<long, List<TriangleFast>>();
        private const double CELL_SIZE = 2.0;
        
        /// <summary>
        /// Holds every added triangle once, in insertion order and in offset coordinates.
        /// </summary>
        public readonly List<TriangleFast> AllTriangles = new List<TriangleFast>();
        
        private double _offsetX;
        private double _offsetY;
        private bool _isOffsetSet = false;

        public double OffsetX => _offsetX;
        public double OffsetY => _offsetY;

        public void AddTriangle(Point3d p1, Point3d p2, Point3d p3)
        {
            // The first vertex becomes the local origin, which keeps coordinates near zero and
            // reduces rounding in the determinant products.
            if (!_isOffsetSet)
            {
                _offsetX = p1.X;
                _offsetY = p1.Y;
                _isOffsetSet = true;
            }

            TriangleFast t = new TriangleFast(
                p1.X - _offsetX, p1.Y - _offsetY, p1.Z,
                p2.X - _offsetX, p2.Y - _offsetY, p2.Z,
                p3.X - _offsetX, p3.Y - _offsetY, p3.Z);

            AllTriangles.Add(t);

            // For example, MinX 3.1 and MaxX 6.0 with 2-unit cells give columns 1 through 3.
            int minCol = (int)Math.Floor(t.MinX / CELL_SIZE);
            int maxCol = (int)Math.Floor(t.MaxX / CELL_SIZE);
            int minRow = (int)Math.Floor(t.MinY / CELL_SIZE);
            int maxRow = (int)Math.Floor(t.MaxY / CELL_SIZE);

            for (int r = minRow; r <= maxRow; r++)
            {
                for (int c = minCol; c <= maxCol; c++)
                {
                    long key = GetKey(c, r);
                    if (!_grid.ContainsKey(key))
                    {
                        _grid[key] = new List<TriangleFast>();
                    }
                    _grid[key].Add(t);
                }
            }
        }

        private long GetKey(int col, int row)
        {
            // The column fills the high 32 bits. The row is cast to uint so a negative row does
            // not sign-extend over them; column 1 and row -1 give 0x00000001FFFFFFFF.
            return ((long)col << 32) | ((uint)row);
        }

        /// <summary>
        /// Grid-indexed query that finds the elevation at a point.
        /// </summary>
        public double GetElevationAt(double x, double y)
        {
            if (!_isOffsetSet) return double.NaN;

            double localX = x - _offsetX;
            double localY = y - _offsetY;

            // Checking one cell is enough because each triangle was registered in every cell its
            // box overlaps.
            int col = (int)Math.Floor(localX / CELL_SIZE);
            int row = (int)Math.Floor(localY / CELL_SIZE);
            long key = GetKey(col, row);

            if (_grid.TryGetValue(key, out List<TriangleFast> cell))
            {
                foreach (var t in cell)
                {
                    if (t.Contains2D(localX, localY))
                    {
                        return t.GetZ(localX, localY);
                    }
                }
            }
            // Callers need double.IsNaN to tell "no surface here" from a real elevation.
            return double.NaN;
        }
    }
}
