// Stand-in for AutoCAD's Extents2d: a plan bounding box. Not the real API: only what the add-in calls.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }

        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }
}
