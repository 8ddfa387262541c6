/*
 * One row of an elevation table: an elevation, the area at it and two volume values.
 * TinSurfaceService.GetAreasByElevations fills all four.
 */
namespace PitModeler.Models
{
    public class ElevationArea
    {
        public double Elevation { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public double VolumeIncremental { get; set; }
    }
}
