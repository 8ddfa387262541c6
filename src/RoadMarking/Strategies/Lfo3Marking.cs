/*
 * Draws a double continuous stripe along a Civil 3D alignment as one hatch with two loops. Draw
 * clamps and trims the station range and derives four lateral offsets around LateralOffset.
 * GeneratePolyline traces a closed band outline for each line, and Draw hatches both outlines and
 * then erases them, so only the hatch remains. The summed band area is cached in an instance field
 * during Draw. CalculateArea just returns that value, so it reflects only the most recent Draw on
 * the same instance. Errors in the drawing phase are logged and rethrown.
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
    public class Lfo3Marking : IMarkingStrategy
    {
        /// <summary>
        /// Reset to zero at the start of each Draw, so an early return leaves it at 0 rather than
        /// at a previous result.
        /// </summary>
        private double _lastCalculatedArea = 0;
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-3";
        public string Description => "Linha dupla contínua. Ultrapassagem proibida nos dois sentidos.";

        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";

        public int DefaultColorIndex => 2; // Amarelo

        public string HelpTitle => "LFO-3: Linha Dupla Contínua";
        public string HelpDescription => "Duas linhas amarelas contínuas e paralelas. Separa os sentidos de tráfego e proíbe rigorosamente a ultrapassagem e a transposição em ambos os sentidos.";
        public string HelpHint => "Empregada em vias com largura pavimentada igual ou superior a 7,0 metros. A distância (d) entre as linhas é tipicamente de 0,10m a 0,15m.";

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.10;

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedEntities = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) return generatedEntities;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(alignment.Database.CurrentSpaceId, OpenMode.ForWrite);

            // The requested range is intersected with the alignment's own station range, and
            // InitialOffset then shifts only the start.
            double startStation = Math.Max(config.StartStation, alignment.StartingStation);
            double endStation = Math.Min(config.EndStation, alignment.EndingStation);

            startStation += config.InitialOffset;
            // Stations within 0.001 of either alignment end are moved 0.001 inward, so sampling
            // never lands exactly on the alignment's ends.
            if (Math.Abs(startStation - alignment.StartingStation) < 0.001) startStation += 0.001;
            if (Math.Abs(endStation - alignment.EndingStation) < 0.001) endStation -= 0.001;

            // An empty or inverted range, for example when InitialOffset is larger than the range,
            // draws nothing and returns an empty collection.
            if (startStation >= endStation) return generatedEntities;

            // Samples are taken every 1 m, so curves are approximated by straight segments between
            // samples.
            double step = 1.0;
            double mainOffset = config.LateralOffset; // Offset principal do eixo/bordo

            // Offsets das duas linhas (espaçadas por d/2 em cada lado do offset principal)
            double halfLine = config.LineSpacing / 2.0;
            // Example with LateralOffset 0, d 0.10 and Width 0.15: the outer line spans 0.05..0.20
            // and the inner line spans -0.05..-0.20. Each line is Width wide, and the gap between
            // them is exactly d.
            double outerLineInner = mainOffset + halfLine;
            double outerLineOuter = mainOffset + halfLine + config.Width;
            double innerLineInner = mainOffset - halfLine;
            double innerLineOuter = mainOffset - halfLine - config.Width;

            try
            {
                Logger.Info($"Gerando LFO-3. Offset Lateral: {config.LateralOffset}m");

                // 1. Gera o contorno exterior da linha Esquerda
                Polyline boundaryLeft = GeneratePolyline(outerLineInner, outerLineOuter, alignment, startStation, endStation, step);
                // 2. Gera o contorno exterior da linha Direita
                Polyline boundaryRight = GeneratePolyline(innerLineInner, innerLineOuter, alignment, startStation, endStation, step);

                // Fewer than three vertices cannot enclose an area. If either outline fails,
                // neither one is added and nothing is drawn.
                if (boundaryLeft == null || boundaryLeft.NumberOfVertices <= 2 || boundaryRight == null || boundaryRight.NumberOfVertices <= 2)
                {
                    Logger.Info("Geometria inválida gerada para as bandas.");
                    return generatedEntities;
                }

                // The area is read from the outlines before they are erased. It is the sum of the
                // two bands and excludes the gap between them.
                _lastCalculatedArea += boundaryLeft.Area;
                _lastCalculatedArea += boundaryRight.Area;

                // The outlines must be in the database before AppendLoop, because the loops are
                // passed as ObjectIds.
                btr.AppendEntity(boundaryLeft);
                tr.AddNewlyCreatedDBObject(boundaryLeft, true);

                btr.AppendEntity(boundaryRight);
                tr.AddNewlyCreatedDBObject(boundaryRight, true);

                // The hatch is appended to the space before its properties and loops are set.
                Hatch hatch = new Hatch();
                btr.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);

                hatch.SetDatabaseDefaults();
                hatch.Normal = Vector3d.ZAxis;
                hatch.Elevation = 0.0;
                hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)config.ColorIndex);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                // Adiciona cada contorno como um loop próprio da hachura
                hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { boundaryLeft.ObjectId });
                // Each band becomes its own loop, so the gap between the two loops is not filled.
                hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { boundaryRight.ObjectId });

                // The fill is computed from the loops here, which must happen before the boundary
                // polylines are erased.
                hatch.EvaluateHatch(true);

                // Remove os contornos auxiliares, mantendo apenas a hachura
                boundaryLeft.Erase();
                // After erasing, only the hatch ObjectId goes back to the caller.
                boundaryRight.Erase();

                generatedEntities.Add(hatch.ObjectId);
                Logger.Info("Hachura LFO-3 concluída com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LFO-3", ex);
                // Rethrowing leaves the caller to decide what to do with the transaction that
                // already holds any appended objects.
                throw;
            }

            return generatedEntities;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Both arguments are ignored; the value comes from the last Draw.
            return _lastCalculatedArea;
        }

        /// <summary>
        /// Traces a closed band: it goes forward along outerOff, then back along innerOff, and
        /// closing the polyline forms the start cap.
        /// </summary>
        private static Polyline GeneratePolyline(double innerOff, double outerOff, Alignment alignment, double startSta, double endSta, double step)
        {
            Polyline boundary = new Polyline();
            int vertexIndex = 0;
            Point2d lastAddedPoint = new Point2d(0, 0);
            bool isFirstPoint = true;

            // Helper inline para evitar pontos duplicados consecutivos
            void SafeAddVertex(double x, double y)
            {
                Point2d currentPoint = new Point2d(x, y);
                // Points closer than 0.0001 to the previous vertex are skipped, for example when
                // the explicit end station coincides with the last loop sample.
                if (isFirstPoint || currentPoint.GetDistanceTo(lastAddedPoint) > 0.0001)
                {
                    boundary.AddVertexAt(vertexIndex++, currentPoint, 0, 0, 0);
                    lastAddedPoint = currentPoint;
                    isFirstPoint = false;
                }
            }

            // 1. Ida na borda externa
            for (double sta = startSta; sta <= endSta; sta += step)
            {
                double x = 0.0, y = 0.0;
                alignment.PointLocation(sta, outerOff, ref x, ref y);
                SafeAddVertex(x, y);
            }

            // 2. Fim na borda externa
            double endX = 0.0, endY = 0.0;
            // The loop stops at the last whole step at or before endSta, so the end is added
            // explicitly. With start 0.001 and end 10.5, the samples are 0.001, 1.001 … 10.001,
            // then 10.5.
            alignment.PointLocation(endSta, outerOff, ref endX, ref endY);
            SafeAddVertex(endX, endY);

            // 3. Volta na borda interna
            for (double sta = endSta; sta >= startSta; sta -= step)
            {
                // The return path starts at endSta itself. In the example above it samples 10.5,
                // 9.5 … 0.5, then 0.001, so the inner stations differ from the outer ones.
                double x = 0.0, y = 0.0;
                alignment.PointLocation(sta, innerOff, ref x, ref y);
                SafeAddVertex(x, y);
            }

            // 4. Fecha na borda interna
            double startX = 0.0, startY = 0.0;
            alignment.PointLocation(startSta, innerOff, ref startX, ref startY);
            SafeAddVertex(startX, startY);

            boundary.Closed = true;
            return boundary;
        }
    }
}
