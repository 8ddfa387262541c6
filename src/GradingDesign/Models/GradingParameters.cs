using Autodesk.AutoCAD.DatabaseServices;

namespace GradingDesign.Models
{
    /// <summary>
    /// Plain settings bag with no validation; ranges and units are whatever the calculator and
    /// services expect.
    /// </summary>
    public class GradingParameters
    {
        // ==========================================
        // I. Entity Identifiers
        // ==========================================
        public ObjectId BasePolylineId { get; set; } = ObjectId.Null;
        /// <summary>
        /// Empty means no target surface chosen yet; it is matched by name against the surface
        /// list.
        /// </summary>
        public string TargetSurfaceName { get; set; } = string.Empty;

        // ==========================================
        // II. Core Grading Setup
        // ==========================================
        public double ElevationOffset { get; set; }
        /// <summary>
        /// Percent is rise over run, so 50 means one vertical per two horizontal.
        /// </summary>
        public double CutSlopePercent { get; set; } = 50.0;  // Nominal cut slope, default 50% (1:2)
        public double FillSlopePercent { get; set; } = 50.0; // Nominal fill slope, default 50% (1:2)
        /// <summary>
        /// Smaller values give more sample points per vector and more elevation lookups.
        /// </summary>
        public double ResolutionStep { get; set; } = 2.0;    // Along-vector elevation step, default 2ft
        
        // Advanced Region Defaults
        public bool GradeRegionOnly { get; set; } = false;
        /// <summary>
        /// Start and end distances along the base polyline only matter when GradeRegionOnly is
        /// true.
        /// </summary>
        public double StartDistance { get; set; } = 0.0;
        public double EndDistance { get; set; } = 0.0;
        public bool InvertDirection { get; set; } = false;
        
        // ==========================================
        // III. Benching Parameters
        // ==========================================
        public bool UseCutBenches { get; set; } = false;
        /// <summary>
        /// With benching on, a bench is inserted after each drop of this height.
        /// </summary>
        public double CutMaxHeight { get; set; } = 4.0;        // 4ft vertical drop per cut bench
        public double CutBenchWidth { get; set; } = 2.0;       // Horizontal width of cut bench
        public double CutBenchSlopePercent { get; set; } = 2.0; // 2% cross slope of cut bench
        
        public bool UseFillBenches { get; set; } = false;
        public double FillMaxHeight { get; set; } = 4.0;       // 4ft vertical drop per fill bench
        public double FillBenchWidth { get; set; } = 2.0;      // Horizontal width of fill bench
        public double FillBenchSlopePercent { get; set; } = 2.0; // 2% cross slope of fill bench
    }
}
