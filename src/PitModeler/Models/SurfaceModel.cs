/*
 * Pairs a surface's display name with its drawing ObjectId so a surface can be listed and then
 * opened again.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace PitModeler.Models
{
    public class SurfaceModel
    {
        public string Name { get; set; }
        public ObjectId Id { get; set; }
    }
}
