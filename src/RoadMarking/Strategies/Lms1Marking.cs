/*
 * Draws one continuous white stripe, centred on LateralOffset, as a single hatch. Draw clamps the
 * range and traces a closed outline out along the outer edge and back along the inner edge. The
 * outline is kept only if it has more than two vertices, and it is erased once the hatch is
 * evaluated. The returned collection holds only the hatch id. The outline's area is cached in a
 * field, and CalculateArea returns it unchanged, so the area depends on the last Draw made on this
 * instance.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies
{
    public class Lms1Marking : IMarkingStrategy
    {
        /// <summary>
        /// Reset to zero at the start of each Draw; it stays 0 when nothing is drawn.
        /// </summary>
        private double _lastCalculatedArea = 0;

        public string Category => "Longitudinais";
        public string DisplayName => "LMS-1";
        public string Description => "Linha branca contínua. Separa movimentos veiculares de mesmo sentido.";

        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        /// <summary>
        /// Draw never reads LineSpacing, DashLength or Spacing.
        /// </summary>
        public double DefaultLineSpacing => 0.10;

        public int DefaultColorIndex => 7; // Branco

        public string HelpTitle => "LMS-1: Divisão de Mesmo Sentido (Contínua)";
        public string HelpDescription => "Linha branca simples e contínua. Separa faixas de trânsito no mesmo sentido de circulação, indicando que a mudança de faixa e a ultrapassagem são proibidas.";
        public string HelpHint => "Muito aplicada em aproximações de interseções, trechos em curva perigosos ou áreas onde a transposição compromete a segurança viária.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedEntities = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) return generatedEntities;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(alignment.Database.CurrentSpaceId, OpenMode.ForWrite);

            // Example: Width 0.15 and LateralOffset 0 give edges at +0.075 and -0.075.
            double halfWidth = config.Width / 2.0;
            double outerOffset = config.LateralOffset + halfWidth;
            double innerOffset = config.LateralOffset - halfWidth;

            double startStation = Math.Max(config.StartStation, alignment.StartingStation);
            double endStation = Math.Min(config.EndStation, alignment.EndingStation);

            startStation += config.InitialOffset;
            // Stations within 0.001 of the alignment ends are moved 0.001 inward.
            if (Math.Abs(startStation - alignment.StartingStation) < 0.001) startStation += 0.001;
            if (Math.Abs(endStation - alignment.EndingStation) < 0.001) endStation -= 0.001;

            // A range emptied by clamping or InitialOffset returns an empty collection.
            if (startStation >= endStation) return generatedEntities;

            double step = 1.0;

            try
            {
                Logger.Info($"Gerando LMS-1. Offset Lateral: {config.LateralOffset}m");

                Polyline boundary = new Polyline();
                int vertexIndex = 0;
                Point2d lastAddedPoint = new Point2d(0, 0);
                bool isFirstPoint = true;

                void SafeAddVertex(double x, double y)
                {
                    Point2d currentPoint = new Point2d(x, y);
                    // Points within 0.0001 of the previous vertex are skipped, so the explicit end
                    // samples do not create duplicates.
                    if (isFirstPoint || currentPoint.GetDistanceTo(lastAddedPoint) > 0.0001)
                    {
                        boundary.AddVertexAt(vertexIndex++, currentPoint, 0, 0, 0);
                        lastAddedPoint = currentPoint;
                        isFirstPoint = false;
                    }
                }

                // 1. Eixo da Borda Marginal -> Estaca Final
                for (double sta = startStation; sta <= endStation; sta += step)
                {
                    double x = 0.0, y = 0.0;
                    // The outbound loop includes endStation only when it falls on a whole step;
                    // otherwise the explicit point below adds it.
                    alignment.PointLocation(sta, outerOffset, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                // 2. Estaca Final na Borda Marginal
                double endX = 0.0, endY = 0.0;
                alignment.PointLocation(endStation, outerOffset, ref endX, ref endY);
                SafeAddVertex(endX, endY);

                // 3. Estaca Final -> Eixo da Pista
                for (double sta = endStation; sta >= startStation; sta -= step)
                {
                    double x = 0.0, y = 0.0;
                    // The return path starts at endStation. For start 0.001 and end 10.5, the
                    // inner samples are 10.5, 9.5 … 0.5, then 0.001.
                    alignment.PointLocation(sta, innerOffset, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                // 4. Eixo da Pista -> Estaca Inicial
                double startX = 0.0, startY = 0.0;
                alignment.PointLocation(startStation, innerOffset, ref startX, ref startY);
                SafeAddVertex(startX, startY);

                boundary.Closed = true;

                // With two or fewer vertices nothing is appended, the area stays 0, and an empty
                // collection is returned without logging.
                if (boundary.NumberOfVertices > 2)
                {
                    // The area is read before the outline is erased.
                    _lastCalculatedArea += boundary.Area; // Soma a área real do contorno

                    // The outline must be in the database for AppendLoop, which takes ObjectIds.
                    btr.AppendEntity(boundary);
                    tr.AddNewlyCreatedDBObject(boundary, true);

                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0.0;
                    // The color is fixed at ACI 7 regardless of config.ColorIndex.
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { boundary.ObjectId });

                    hatch.EvaluateHatch(true);

                    // The fill has already been evaluated, so only the hatch remains and its id is
                    // the only one returned.
                    boundary.Erase();
                    generatedEntities.Add(hatch.ObjectId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LMS-1", ex);
                // The error is logged and rethrown, leaving the caller to handle the transaction.
                throw;
            }

            return generatedEntities;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Both arguments are ignored; the value comes from the last Draw.
            return _lastCalculatedArea;
        }
    }
}
