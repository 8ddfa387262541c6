// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface as a drawing jig uses it: the world
// draw context keeps what it is asked to draw, since there is no screen. Not the real API: only
// what the add-in calls.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldGeometry
    {
        internal List<Entity> Drawn { get; } = new List<Entity>();

        public bool Draw(Entity value)
        {
            Drawn.Add(value);
            return true;
        }
    }

    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
