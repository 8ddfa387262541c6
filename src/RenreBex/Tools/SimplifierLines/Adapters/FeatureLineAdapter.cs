/*
 * Wraps a Civil 3D feature line for the line simplifier in three ways: it reads the PI vertices as
 * points with zero bulge, trims existing vertices that are absent from a simplified point list, or
 * builds a separate simple Polyline3d from that list. UpdateGeometry never moves or adds vertices.
 * It only deletes existing ones, matching them against the new points by coordinates rounded to
 * three decimals. Every failure is logged and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines.Adapters
{
    public class FeatureLineAdapter : ICurveAdapter
    {
        private readonly FeatureLine _featureLine;

        public FeatureLineAdapter(Entity entity)
        {
            // An entity that is not a FeatureLine ends in ArgumentNullException here, and so does
            // null.
            _featureLine = entity as FeatureLine ?? throw new ArgumentNullException(nameof(entity));
        }

        public List<MivavanPoint> ExtractPoints()
        {
            Logger.Info($"Extraindo vértices da FeatureLine (ObjectId: {_featureLine.ObjectId})");
            List<MivavanPoint> points = new List<MivavanPoint>();

            try
            {
                // Captura a geometria linear da linha de referência (FeatureLinePointType.PIPoint = 2)
                Point3dCollection pts = _featureLine.GetPoints(FeatureLinePointType.PIPoint);
                foreach (Point3d pt in pts)
                {
                    // Feature lines carry no bulge, so every point gets 0.0.
                    points.Add(new MivavanPoint(pt.X, pt.Y, pt.Z, 0.0));
                }
                Logger.Info($"Extração concluída. Vértices encontrados: {points.Count}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Falha ao extrair pontos da FeatureLine {_featureLine.ObjectId}.", ex);
                throw;
            }

            return points;
        }

        public void UpdateGeometry(List<MivavanPoint> newPoints)
        {
            Logger.Info($"Atualizando geometria da FeatureLine in-place. Novos vértices: {newPoints?.Count ?? 0}");
            // With null or fewer than two points, nothing is deleted and no exception is raised.
            if (newPoints == null || newPoints.Count < 2)
            {
                Logger.Warning("Não é possível atualizar uma FeatureLine com menos de 2 pontos.");
                return;
            }

            try
            {
                Point3dCollection currentPIs = _featureLine.GetPoints(FeatureLinePointType.PIPoint);
                Point3dCollection currentIPs = _featureLine.GetPoints(FeatureLinePointType.AllPoints);
                Point3dCollection currentElevs = _featureLine.GetPoints(FeatureLinePointType.ElevationPoint);

                // Each key joins X, Y and Z rounded to three decimals. For example, (10.0004, 5,
                // 1) gives "10_5_1", so coordinates that differ only after the third decimal
                // match.
                HashSet<string> newCoordsSet = new HashSet<string>();
                foreach (MivavanPoint ap in newPoints)
                {
                    newCoordsSet.Add($"{Math.Round(ap.X, 3)}_{Math.Round(ap.Y, 3)}_{Math.Round(ap.Z, 3)}");
                }

                // Each old PI whose rounded key is missing from the new points is removed. A point
                // found in the AllPoints collection is deleted as a PI; otherwise, a point found
                // among the elevation points is deleted as an elevation point. A point in neither
                // collection is left alone.
                for (int i = currentPIs.Count - 1; i >= 0; i--)
                {
                    Point3d currentPt = currentPIs[i];
                    string key = $"{Math.Round(currentPt.X, 3)}_{Math.Round(currentPt.Y, 3)}_{Math.Round(currentPt.Z, 3)}";

                    if (!newCoordsSet.Contains(key))
                    {
                        if (IsPointInCollection(currentPt, currentIPs))
                        {
                            _featureLine.DeletePIPoint(currentPt);
                        }
                        else if (IsPointInCollection(currentPt, currentElevs))
                        {
                            _featureLine.DeleteElevationPoint(currentPt);
                        }
                    }
                }
                Logger.Info("Geometria da FeatureLine atualizada in-place com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao remover vértices (PIs/Elevations) da FeatureLine.", ex);
                throw;
            }
        }

        public Entity CreateNew(List<MivavanPoint> newPoints)
        {
            Logger.Info("Opção 'Nova' para FeatureLine. Gerando uma Polyline3d simplificada.");
            try
            {
                Point3dCollection p3dCol = new Point3dCollection();
                foreach (MivavanPoint ap in newPoints)
                {
                    p3dCol.Add(new Point3d(ap.X, ap.Y, ap.Z));
                }

                // The feature line itself is untouched. The caller receives an unsaved Polyline3d
                // that is always open and copies only the layer and color.
                Polyline3d simplifiedPoly = new Polyline3d(Poly3dType.SimplePoly, p3dCol, false);
                simplifiedPoly.LayerId = _featureLine.LayerId;
                simplifiedPoly.Color = _featureLine.Color;

                Logger.Info("Polyline3d substituta criada com sucesso.");
                return simplifiedPoly;
            }
            catch (Exception ex)
            {
                Logger.Error("Falha ao instanciar Polyline3d substituta da FeatureLine.", ex);
                throw;
            }
        }

        /// <summary>
        /// A match needs a difference below 0.001 on each axis; this absolute test is separate from
        /// the three-decimal rounding used for the keys.
        /// </summary>
        private bool IsPointInCollection(Point3d target, Point3dCollection collection)
        {
            foreach (Point3d pt in collection)
            {
                if (Math.Abs(pt.X - target.X) < 0.001 &&
                    Math.Abs(pt.Y - target.Y) < 0.001 &&
                    Math.Abs(pt.Z - target.Z) < 0.001)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
