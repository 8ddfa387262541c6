/*
 * Holds one ramp calculation's output: breakline loops, a boundary outline and ramp measures. It
 * counts as valid once at least one breakline exists.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace GeometryDesign.Models
{
    public class GeometryResult
    {
        public List<Point3dCollection> RampBreaklines { get; set; } = new List<Point3dCollection>();
        public Point3dCollection Boundary { get; set; }
        public double DeltaZ { get; set; }
        public double RampSlopePercent { get; set; }
        public double RampLength2D { get; set; }
        public double RampLength3D { get; set; }
        public bool IsValid => RampBreaklines.Count > 0;
    }
}
