using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace PitModeler
{
    public static class Border
    {
        /// <summary>
        /// A new polyline, not yet in the drawing: the boundary with the ramp's foot cut in before
        /// the picked vertex. From tapperDistance back along the edge that ends at the vertex, the
        /// border runs out to the ramp's far side (rampWidth across the next edge, turned by
        /// rotationDirFactor + directionFactor as the ramp is) and back to the vertex, which keeps
        /// its place. The Ramp methods drop that far-side vertex and follow the ramp's edge from it.
        /// </summary>
        public static Polyline TaperBorder(Polyline poly, int vertexIndex, double tapperDistance, double rampWidth, double directionFactor, double rotationDirFactor)
        {
            int count = poly.NumberOfVertices;
            Point2d vertex = poly.GetPoint2dAt(vertexIndex);
            Point2d previous = poly.GetPoint2dAt((vertexIndex + count - 1) % count);
            Point2d next = poly.GetPoint2dAt((vertexIndex + 1) % count);
            Point2d foot = vertex + (next - vertex).RotateBy(rotationDirFactor + directionFactor).GetNormal() * rampWidth;

            var tapered = new Polyline { Closed = poly.Closed, Elevation = poly.Elevation, Layer = poly.Layer };
            for (int i = 0; i < count; i++)
            {
                tapered.AddVertexAt(i, poly.GetPoint2dAt(i), poly.GetBulgeAt(i), 0.0, 0.0);
            }

            // Before vertex 0 comes the closing segment, so the foot goes at the end.
            int at = vertexIndex == 0 ? count : vertexIndex;
            tapered.AddVertexAt(at, foot, 0.0, 0.0, 0.0);

            Vector2d back = previous - vertex;
            if (tapperDistance > 0.0 && tapperDistance < back.Length)
            {
                tapered.AddVertexAt(at, vertex + back.GetNormal() * tapperDistance, 0.0, 0.0, 0.0);
            }

            return tapered;
        }

        /// <summary>
        /// The dump's ramp foot is cut in the same way; the side comes from the caller's factors.
        /// </summary>
        public static Polyline TaperDumpBorder(Polyline poly, int vertexIndex, double tapperDistance, double rampWidth, double directionFactor, double rotationDirFactor)
        {
            return TaperBorder(poly, vertexIndex, tapperDistance, rampWidth, directionFactor, rotationDirFactor);
        }
    }
}
