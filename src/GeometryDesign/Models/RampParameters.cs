using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GeometryDesign.Models
{
    public class RampParameters
    {
        public ObjectId BasePolylineId { get; set; }
        public ObjectId TargetPolylineId { get; set; }

        // Control parameter
        public Point3d StartVertex { get; set; }
        /// <summary>
        /// Moves the start along the base polyline from StartVertex.
        /// </summary>
        public double VertexOffset { get; set; } = 0.0; // Distance in meters
        
        // Logical checkboxes
        public bool InvertDirection { get; set; } = false; // Invert side on base polyline
        public bool InvertSide { get; set; } = false; // Invert side of the target polyline

        // Geometrics UI
        public double Width { get; set; } = 5.0;
        public double SideSlope { get; set; } = 2.0;
        /// <summary>
        /// Fraction, so 0.1 is a 10% grade.
        /// </summary>
        public double RampSlope { get; set; } = 0.1;
        /// <summary>
        /// Values of 0.01 or less disable the corner fillet.
        /// </summary>
        public double FilletRadius { get; set; } = 15.0;
        public double LateralOffset { get; set; } = 0.0;
        public double LengthL { get; set; } = 30.0;
        public double LengthT { get; set; } = 50.0;
    }
}
