/*
 * Carries the shared, mutable state of one ramp calculation: input parameters, the base and target
 * curves, direction data, the ramp's corner points, lane points, and the point lists that
 * SurfaceBuilder turns into breaklines and a boundary. The preparation, ramp, lane and sanitizer
 * contracts each take this object and return nothing, so results pass between them through its
 * properties. The point lists start empty rather than null, so readers can test Count directly.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace GeometryDesign.Models
{
    public class RampContext
    {
        public RampParameters Parameters { get; set; }
        public GeometryResult GeometryResult { get; set; }

        public Autodesk.AutoCAD.DatabaseServices.Curve BaseCurve { get; set; }
        public Autodesk.AutoCAD.DatabaseServices.Curve TargetCurve { get; set; }

        // Master control for drawing ramp direction
        public Point3d StartVertex { get; set; }
        public double StartDistance { get; set; }
        public Point3d EndStraight { get; set; }
        public Vector3d Direction2D { get; set; }

        // Main ramp base points
        public Vector3d InnerEdgeDir { get; set; }
        public Point3d StartInner { get; set; }
        public Point3d EndInner { get; set; }
        public Point3d StartOuter { get; set; }
        public Point3d EndOuter { get; set; }

        // Lane points
        public Point3d PtLInner { get; set; }
        public Point3d PtLOuter { get; set; }
        public Point3d PtT { get; set; }
        public double DistL { get; set; }
        public double DistT { get; set; }

        // Polilines valid data
        public List<Point3d> PitInternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> PitExternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> LaneLInternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> LaneLExternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> LaneTInternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> LaneTExternalPoints { get; set; } = new List<Point3d>();
        public List<Point3d> BaseToePoints { get; set; } = new List<Point3d>();

        /// <summary>
        /// SurfaceBuilder adds a lane's loop and boundary edges only when that lane's flag is set.
        /// </summary>
        public bool HasValidL { get; set; }
        public bool HasValidT { get; set; }
        public double DeltaZ { get; set; }
    }
}
