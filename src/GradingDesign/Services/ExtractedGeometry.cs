using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GradingDesign.Services
{
    /// <summary>
    /// A pure data structure used to pass snapped, cleaned drawing geometry
    /// between the grading services.
    /// </summary>
    internal class ExtractedGeometry
    {
        // The cleaned boundary polyline
        public Polyline CleanPolyline { get; set; }

        // The original 3D points extracted from the user's selection
        public List<Point3d> SourcePoints { get; set; }

        // Elevation boundaries of the surface
        public double MinZ { get; set; }
        /// <summary>
        /// MinZ and MaxZ hold the surface's elevation range. Nothing here checks that MinZ does not
        /// exceed MaxZ.
        /// </summary>
        public double MaxZ { get; set; }

        // Returns the elevation for a given 2D position.
        public Func<Point3d, double> ZSensor { get; set; }

        // Useful for ensuring all ribs travel in the same visual direction
        public bool IsClockwise { get; set; }

        // Total 2D length of the boundary
        public double TotalLength => CleanPolyline?.Length ?? 0.0;
    }
}
