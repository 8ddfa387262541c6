/*
 * Holds one notable alignment point, with its type, station, optional extended station, their
 * display texts and its plan coordinate, and prints it as a fixed-width report row.
 */
using Autodesk.AutoCAD.Geometry;

namespace Reporting.Civil3D.Services
{
    public class AlignmentNotablePoint
    {
        public NotablePointType Type { get; set; }
        public string RawTypeName { get; set; }
        public double Station { get; set; }
        public string StationFormatted { get; set; }
        public double? ExtendedStation { get; set; }
        public string ExtendedStationFormatted { get; set; }
        public Point3d Coordinate { get; set; }

        public override string ToString()
        {
            // The N/A text is padded to 12 characters to match the minimum width of the formatted
            // branch, so the columns still line up.
            string extStr = ExtendedStation.HasValue ? $" | Ext: {ExtendedStationFormatted,-12}" : " | Ext: N/A         ";
            return $"{Type,-6} | Est: {StationFormatted,-12}{extStr} | X: {Coordinate.X,14:F4} | Y: {Coordinate.Y,14:F4}";
        }
    }
}
