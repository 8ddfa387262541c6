/*
 * Builds a closed hatch outline for a station range of any IReferenceAxis. The axis's center
 * sub-curve is offset once per side with AutoCAD's GetOffsetCurves. ExtractPoints walks the right
 * pieces forward and the left pieces backward into one shared appender, so the vertices run out
 * along one edge and back along the other. The closed polyline is added to the given block record
 * and transaction and returned as a one-id collection.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Infrastructure;

namespace RoadMarking.Core.Adapters
{
    internal static class BoundaryGenerator
    {
        public static ObjectIdCollection Generate(IReferenceAxis axis, Transaction tr, BlockTableRecord btr, double startSta, double endSta, double rightOffset, double leftOffset)
        {
            // The sub-curve is a temporary object owned here, and the using block disposes it on
            // every path.
            using (Curve cCenter = axis.GetCenterSubCurve(startSta, endSta))
            {
                try
                {
                    // Usa a função NATIVA do AutoCAD (igual ao Civil 3D)
                    DBObjectCollection offsetsRight = cCenter.GetOffsetCurves(rightOffset);
                    DBObjectCollection offsetsLeft = cCenter.GetOffsetCurves(leftOffset);

                    Polyline boundary = new Polyline();
                    int vIdx = 0;

                    // One appender serves both sides. It flattens each point to 2D and skips any
                    // point within 0.001 of the previous vertex, such as the shared endpoint where
                    // consecutive offset pieces meet.
                    Action<Point3d> addPt = pt =>
                    {
                        Point2d p2 = new Point2d(pt.X, pt.Y);
                        if (vIdx == 0 || boundary.GetPoint2dAt(vIdx - 1).GetDistanceTo(p2) > 0.001)
                        {
                            boundary.AddVertexAt(vIdx++, p2, 0, 0, 0);
                        }
                    };

                    // Ida (Direita) extraindo perfeitamente todos os nós originais do corte
                    foreach (Curve sub in offsetsRight)
                    {
                        ExtractPoints(sub, false, addPt);
                        sub.Dispose();
                    }

                    // Volta (Esquerda) invertida
                    for (int i = offsetsLeft.Count - 1; i >= 0; i--)
                    {
                        Curve sub = offsetsLeft[i] as Curve;
                        ExtractPoints(sub, true, addPt);
                        sub.Dispose();
                    }

                    // Closing adds the segment from the last left point back to the first right
                    // point.
                    boundary.Closed = true;
                    btr.AppendEntity(boundary);
                    tr.AddNewlyCreatedDBObject(boundary, true);

                    ObjectIdCollection ids = new ObjectIdCollection();
                    ids.Add(boundary.ObjectId);
                    return ids;
                }
                catch (Exception ex)
                {
                    // Any failure is logged and reported as an empty collection, so callers must
                    // check Count.
                    Logger.Error("Fatal Error evitado no gerador nativo.", ex);
                    return new ObjectIdCollection();
                }
            }
        }

        /// <summary>
        /// Turns one offset piece into ordered points, forward or reversed. A polyline keeps its
        /// vertices and gains samples every 0.25 inside bulged (arc) segments. A line gives its two
        /// endpoints. Any other curve is sampled every 0.25 along its length, plus its exact end.
        /// </summary>
        private static void ExtractPoints(Curve c, bool reverse, Action<Point3d> addPt)
        {
            double len = c.GetDistanceAtParameter(c.EndParam);

            if (c is Polyline pl)
            {
                if (!reverse)
                {
                    for (int j = 0; j < pl.NumberOfVertices; j++)
                    {
                        addPt(pl.GetPoint3dAt(j));
                        if (j < pl.NumberOfVertices - 1 && Math.Abs(pl.GetBulgeAt(j)) > 0.0001)
                        {
                            double s0 = pl.GetDistanceAtParameter(j);
                            double s1 = pl.GetDistanceAtParameter(j + 1);
                            // Example: a bulged segment spanning distances 10 to 10.6 adds 10.25
                            // and 10.5 between its vertices. The reversed walk below adds 10.35
                            // and 10.1, because it steps back from the far end.
                            for (double s = s0 + 0.25; s < s1; s += 0.25) addPt(pl.GetPointAtDist(s));
                        }
                    }
                }
                else
                {
                    for (int j = pl.NumberOfVertices - 1; j >= 0; j--)
                    {
                        if (j < pl.NumberOfVertices - 1 && Math.Abs(pl.GetBulgeAt(j)) > 0.0001)
                        {
                            double s0 = pl.GetDistanceAtParameter(j);
                            double s1 = pl.GetDistanceAtParameter(j + 1);
                            for (double s = s1 - 0.25; s > s0; s -= 0.25) addPt(pl.GetPointAtDist(s));
                        }
                        addPt(pl.GetPoint3dAt(j));
                    }
                }
            }
            else if (c is Line ln)
            {
                if (!reverse) { addPt(ln.StartPoint); addPt(ln.EndPoint); }
                else { addPt(ln.EndPoint); addPt(ln.StartPoint); }
            }
            else // Arco / Spline
            {
                if (!reverse)
                {
                    for (double offValue = 0; offValue < len; offValue += 0.25) addPt(c.GetPointAtDist(offValue));
                    addPt(c.GetPointAtDist(len));
                }
                else
                {
                    addPt(c.GetPointAtDist(len));
                    for (double offValue = len - 0.25; offValue > 0; offValue -= 0.25) addPt(c.GetPointAtDist(offValue));
                    addPt(c.GetPointAtDist(0));
                }
            }
        }
    }
}
