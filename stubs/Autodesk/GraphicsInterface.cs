// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface as a drawing jig uses it: there is no
// screen, so the world draw context takes what it is asked to draw and shows nothing. Not the real
// API: only what the add-in calls.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldGeometry
    {
        public bool Draw(Entity value) => true;
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
