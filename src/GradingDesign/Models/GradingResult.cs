/*
 * Carries the output of one grading calculation: point collections for cut, fill, feature,
 * daylight and base region lines, plus pad area, cut and fill volumes and the pad's elevation
 * range. NetVolume is derived from the two volumes, and AllBreaklines gathers the line sets into
 * one list for surface building.
 */
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace GradingDesign.Models
{
    public class GradingResult
    {
        public List<Point3dCollection> CutLines { get; set; } = new List<Point3dCollection>();
        public List<Point3dCollection> FillLines { get; set; } = new List<Point3dCollection>();
        public Point3dCollection DaylightLine { get; set; } = new Point3dCollection();
        public Point3dCollection BaseRegionLine { get; set; } = new Point3dCollection();
        public List<Point3dCollection> FeatureLines { get; set; } = new List<Point3dCollection>();

        // Volume & Area Metrics
        public double PadArea2D { get; set; }
        public double CutVolume { get; set; }
        public double FillVolume { get; set; }
        /// <summary>
        /// Positive means more cut than fill; for example, 120 cut and 80 fill gives 40, while 80
        /// cut and 120 fill gives -40.
        /// </summary>
        public double NetVolume => CutVolume - FillVolume;
        public double PadMinElevation { get; set; }
        public double PadMaxElevation { get; set; }

        // Combined breaklines for surface
        public List<Point3dCollection> AllBreaklines
        {
            // A new list is built on every read, so adding to it leaves the result's own lists
            // unchanged; the point collections inside are the same objects, not copies.
            get
            {
                List<Point3dCollection> lines = new List<Point3dCollection>();
                lines.AddRange(CutLines);
                lines.AddRange(FillLines);
                lines.AddRange(FeatureLines);
                // The daylight line is appended last and only when it has points, so an empty
                // collection never becomes a breakline.
                if (DaylightLine != null && DaylightLine.Count > 0)
                {
                    lines.Add(DaylightLine);
                }
                return lines;
            }
        }
    }
}
