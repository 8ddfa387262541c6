using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GradingDesign.Services
{
    /// <summary>
    /// Represents the morphological state of a single side of the grading network.
    /// </summary>
    internal class GradingRib
    {
        // 3D grounding point on the geometry
        public Point3d BasePt { get; set; }

        // The 2D intersection or cut-back coordinate where the ribs collide
        public Point3d CatchPt { get; set; }

        // ==========================================
        // MORPHOLOGY: THE PRIMARY BIFURCATION
        // ==========================================
        public bool IsCorner { get; set; } = false;
        /// <summary>
        /// Defaults to false, so a rib reads as fill until marked as cut. No shown code sets it or
        /// ties it to IsCorner.
        /// </summary>
        public bool IsCut { get; set; } = false;

        // 2D direction of the slope descent
        public Vector2d Direction { get; set; }

        /// <summary>
        /// Zero by default, meaning no adjustment is applied unless a value is set.
        /// </summary>
        public double SlopeAdjustment { get; set; } = 0.0;

        // ==========================================
        // MORPHOLOGY: THE STRAIGHT FALLBACK
        // ==========================================
        public bool HasStraightFallback { get; set; } = false;
        /// <summary>
        /// Only meaningful when HasStraightFallback is true. Until then it stays at zero and the
        /// fallback point and direction keep their default values.
        /// </summary>
        public double FallbackStartDist { get; set; } = 0.0;
        public Point3d FallbackStartPt { get; set; }
        public Vector2d FallbackDirection { get; set; }

        // Total flat (2D) run from base to catch point
        public double TotalRun2D { get; set; } = 0.0;
    }
}
