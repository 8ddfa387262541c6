/*
 * Pairs a surface's database ObjectId with its name for selection lists.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace SurfaceCav.Models
{
    public class SurfaceModel
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
