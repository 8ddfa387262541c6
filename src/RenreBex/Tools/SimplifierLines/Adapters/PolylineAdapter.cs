/*
 * Adapts a 2D lightweight polyline to the simplifier's point list: each vertex becomes its X and
 * Y, the polyline's single elevation as Z, and its bulge. Updates rebuild the vertex list in place
 * on the same entity, while CreateNew builds an unsaved copy with the source's display and plane
 * settings. Both ignore the Z of incoming points, because vertices are stored as 2D points.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines.Adapters
{
    public class PolylineAdapter : ICurveAdapter
    {
        private readonly Polyline _polyline;

        public PolylineAdapter(Polyline polyline)
        {
            _polyline = polyline ?? throw new ArgumentNullException(nameof(polyline));
        }

        public List<MivavanPoint> ExtractPoints()
        {
            Logger.Info($"Extraindo vértices da Polyline (ObjectId: {_polyline.ObjectId})");
            List<MivavanPoint> points = new List<MivavanPoint>();

            try
            {
                // Every vertex shares the polyline's one elevation, so all returned points have
                // the same Z.
                double elevation = _polyline.Elevation;

                for (int i = 0; i < _polyline.NumberOfVertices; i++)
                {
                    Point2d pt = _polyline.GetPoint2dAt(i);
                    // The bulge of vertex i describes the arc from vertex i to the next vertex, so
                    // it stays paired with its start point.
                    double bulge = _polyline.GetBulgeAt(i);
                    points.Add(new MivavanPoint(pt.X, pt.Y, elevation, bulge));
                }

                Logger.Info($"Extração concluída com sucesso. Vértices encontrados: {points.Count}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Falha ao extrair pontos da Polyline {_polyline.ObjectId}.", ex);
                throw;
            }

            return points;
        }

        public void UpdateGeometry(List<MivavanPoint> newPoints)
        {
            Logger.Info($"Atualizando geometria da Polyline via Append-and-Shift. Novos vértices: {newPoints?.Count ?? 0}");
            if (newPoints == null || newPoints.Count < 2)
            {
                Logger.Warning("Não é possível atualizar uma Polyline com menos de 2 pontos.");
                return;
            }

            try
            {
                // Example: with 5 old vertices and 3 new points, the new points are appended at
                // indexes 5, 6 and 7. Index 0 is then removed five times, leaving only the 3 new
                // vertices in order.
                int initialCount = _polyline.NumberOfVertices;

                // 1. Adiciona os novos pontos simplificados ao FINAL da lista de vértices atual
                for (int i = 0; i < newPoints.Count; i++)
                {
                    MivavanPoint pt = newPoints[i];
                    // Start and end widths are set to zero for every new vertex.
                    _polyline.AddVertexAt(initialCount + i, new Point2d(pt.X, pt.Y), pt.Bulge, 0.0, 0.0);
                }

                // 2. Remove os vértices antigos repetidamente sempre pelo INDEX 0
                // Isso mantém o motor interno do object AutoCAD estável localmente enquanto varre a lista
                for (int i = 0; i < initialCount; i++)
                {
                    // After the append, the old vertices always sit at the front, so removing
                    // index 0 initialCount times removes exactly those vertices.
                    _polyline.RemoveVertexAt(0);
                }

                Logger.Info("Geometria da Polyline atualizada com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao reconstruir os vértices da Polyline.", ex);
                throw;
            }
        }

        public Entity CreateNew(List<MivavanPoint> newPoints)
        {
            Logger.Info($"Criando nova Polyline na memória. Novos vértices: {newPoints?.Count ?? 0}");
            // Unlike UpdateGeometry, too few points here return null instead of returning quietly,
            // so callers must handle a null entity.
            if (newPoints == null || newPoints.Count < 2)
            {
                Logger.Warning("Não é possível criar uma Polyline com menos de 2 pontos.");
                return null;
            }

            try
            {
                Polyline newPoly = new Polyline();

                newPoly.LayerId = _polyline.LayerId;
                newPoly.Color = _polyline.Color;
                newPoly.LinetypeId = _polyline.LinetypeId;
                // Elevation and Normal place the 2D vertices in the source polyline's plane.
                newPoly.Elevation = _polyline.Elevation;
                newPoly.Normal = _polyline.Normal;
                newPoly.Closed = _polyline.Closed;

                for (int i = 0; i < newPoints.Count; i++)
                {
                    MivavanPoint pt = newPoints[i];
                    newPoly.AddVertexAt(i, new Point2d(pt.X, pt.Y), pt.Bulge, 0.0, 0.0);
                }

                Logger.Info("Nova Polyline instanciada com sucesso na memória.");
                return newPoly;
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao instanciar nova Polyline.", ex);
                throw;
            }
        }
    }
}
