/*
 * A plain data record pairing a drawing object id and name with a starting and ending station.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models
{
    public class AlignmentItem
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }

        public double StartingStation { get; set; }
        public double EndingStation { get; set; }
    }
}
