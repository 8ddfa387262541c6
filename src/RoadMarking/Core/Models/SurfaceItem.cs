/*
 * A plain data record pairing a drawing object id with a name.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models
{
    public class SurfaceItem
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
    }
}
