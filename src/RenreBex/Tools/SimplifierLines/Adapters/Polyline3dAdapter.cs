/*
 * Reads and rewrites the vertices of a 3D polyline for the line simplifier. Vertices are reached
 * through an open-close transaction on the polyline's database. The adapter reads their positions
 * with zero bulge, overwrites them in order during an update, or copies the points into a new,
 * unsaved Polyline3d. Exceptions are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines.Adapters
{
    public class Polyline3dAdapter : ICurveAdapter
    {
        private readonly Polyline3d _poly3d;

        public Polyline3dAdapter(Polyline3d poly3d)
        {
            _poly3d = poly3d ?? throw new ArgumentNullException(nameof(poly3d));
        }

        public List<MivavanPoint> ExtractPoints()
        {
            Logger.Info($"Extraindo vértices da Polyline3d (ObjectId: {_poly3d.ObjectId})");
            List<MivavanPoint> points = new List<MivavanPoint>();

            try
            {
                using (OpenCloseTransaction tr = _poly3d.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Enumerating the polyline yields vertex ObjectIds, and only objects that are
                    // PolylineVertex3d are used; any other id is skipped.
                    foreach (ObjectId vertexId in _poly3d)
                    {
                        if (tr.GetObject(vertexId, OpenMode.ForRead) is PolylineVertex3d vertex3d)
                        {
                            points.Add(new MivavanPoint(vertex3d.Position.X, vertex3d.Position.Y, vertex3d.Position.Z, 0.0));
                        }
                    }
                    // After read-only access, the commit only closes the vertices that were
                    // opened.
                    tr.Commit();
                }
                Logger.Info($"Extração concluída. Vértices encontrados: {points.Count}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Falha ao extrair pontos da Polyline3d {_poly3d.ObjectId}.", ex);
                throw;
            }

            return points;
        }

        public void UpdateGeometry(List<MivavanPoint> newPoints)
        {
            Logger.Info($"Atualizando geometria da Polyline3d. Novos vértices: {newPoints?.Count ?? 0}");
            // Null or fewer than two points returns silently and leaves the polyline unchanged.
            if (newPoints == null || newPoints.Count < 2) return;

            try
            {
                using (OpenCloseTransaction tr = _poly3d.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Counts only real vertices, so the i-th new point lands on the i-th existing
                    // vertex.
                    int processedIndex = 0;
                    foreach (ObjectId vertexId in _poly3d)
                    {
                        if (tr.GetObject(vertexId, OpenMode.ForWrite) is PolylineVertex3d vertex3d)
                        {
                            if (processedIndex < newPoints.Count)
                            {
                                MivavanPoint newPt = newPoints[processedIndex];
                                // Only the position is replaced; the vertex object and its id stay
                                // the same.
                                vertex3d.Position = new Point3d(newPt.X, newPt.Y, newPt.Z);
                            }
                            else
                            {
                                // Example: with 6 vertices and 4 new points, vertices 0 to 3 move
                                // and vertices 4 and 5 are erased. When there are more new points
                                // than vertices, the extra points are not added.
                                vertex3d.Erase();
                            }
                            processedIndex++;
                        }
                    }
                    tr.Commit();
                }
                Logger.Info("Geometria da Polyline3d atualizada com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao reconstruir os vértices da Polyline3d.", ex);
                throw;
            }
        }

        public Entity CreateNew(List<MivavanPoint> newPoints)
        {
            Logger.Info($"Criando nova Polyline3d na memória. Novos vértices: {newPoints?.Count ?? 0}");
            try
            {
                Point3dCollection p3dCol = new Point3dCollection();
                foreach (MivavanPoint ap in newPoints)
                {
                    p3dCol.Add(new Point3d(ap.X, ap.Y, ap.Z));
                }

                // The closed state, layer and color come from the source polyline; other
                // properties keep their defaults.
                Polyline3d newPoly3d = new Polyline3d(Poly3dType.SimplePoly, p3dCol, _poly3d.Closed);
                newPoly3d.LayerId = _poly3d.LayerId;
                newPoly3d.Color = _poly3d.Color;

                Logger.Info("Nova Polyline3d instanciada com sucesso.");
                return newPoly3d;
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao instanciar nova Polyline3d.", ex);
                throw;
            }
        }
    }
}
