/*
 * Draws an LBO edge line as one continuous solid band along a Civil 3D alignment and records its
 * area for CalculateArea. Draw samples both edges of the band at every 1.0 station unit. It joins
 * the outer edge, taken forward, and the inner edge, taken backward, into one closed polyline,
 * then fills it with a hatch and erases the polyline. The area lives in a per-instance field that
 * each Draw resets, so CalculateArea returns the latest result on the same instance.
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
    public class LboMarking : IMarkingStrategy
    {
        private double _lastCalculatedArea = 0.0;

        public string Category => "Longitudinais";
        public string DisplayName => "LBO";
        public string Description => "Linha de Bordo. Delimita o trecho da pista destinado ao deslocamento de veículos.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 3.0;
        public int DefaultColorIndex => 7;
        public string HelpTitle => "LBO: Linha de Bordo (Contínua)";
        public string HelpDescription => "Linha branca contínua que demarca o limite lateral da pista de rolamento, separando-a do acostamento, ciclovia ou calçada.";
        public string HelpHint => "Largura (l) típica: 0,10m a 0,15m. Dica: Utilize o 'Offset Lateral' para deslocar a linha a partir do eixo central da via até a extremidade do pavimento.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection finalCollection = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;

            Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null) return finalCollection;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(alignment.Database.CurrentSpaceId, OpenMode.ForWrite);

            // The band straddles LateralOffset: a width of 0.15 at offset 3.0 gives edges at 3.075
            // and 2.925.
            double halfWidth = config.Width / 2.0;
            double offsetOuter = config.LateralOffset + halfWidth;
            double offsetInner = config.LateralOffset - halfWidth;

            // The requested range is clipped to the alignment first, and InitialOffset is then
            // added to the clipped start.
            double effectiveStart = Math.Max(config.StartStation, alignment.StartingStation);
            double effectiveEnd = Math.Min(config.EndStation, alignment.EndingStation);

            effectiveStart += config.InitialOffset;

            // A start or end within 1 mm of the alignment's own end station is moved 1 mm inward,
            // so no sample falls exactly on an alignment end.
            if (Math.Abs(effectiveStart - alignment.StartingStation) < 0.001)
                effectiveStart += 0.001;

            if (Math.Abs(effectiveEnd - alignment.EndingStation) < 0.001)
                effectiveEnd -= 0.001;

            // An empty or reversed range draws nothing.
            if (effectiveStart >= effectiveEnd) return finalCollection;

            double step = 1.0;

            try
            {
                Logger.Info($"Gerando LBO. Offset Lateral: {config.LateralOffset}m");

                Polyline boundary = new Polyline();
                int vertexIndex = 0;
                Point2d lastAddedPoint = new Point2d(0, 0);
                bool isFirstPoint = true;

                // Skips a point within 0.0001 of the previous vertex. This happens when the
                // stepped loop has already landed on the end station that is then added
                // explicitly. Only the last vertex is compared.
                void SafeAddVertex(double x, double y)
                {
                    Point2d p = new Point2d(x, y);
                    if (isFirstPoint || p.GetDistanceTo(lastAddedPoint) > 0.0001)
                    {
                        boundary.AddVertexAt(vertexIndex++, p, 0, 0, 0);
                        lastAddedPoint = p;
                        isFirstPoint = false;
                    }
                }

                // The outer edge runs forward in 1.0 steps, and the exact end is added after it
                // because the steps usually stop short. Example: start 10.001 and end 12.5 give
                // samples at 10.001, 11.001 and 12.001, then 12.5.
                for (double currentStation = effectiveStart; currentStation <= effectiveEnd; currentStation += step)
                {
                    double x = 0, y = 0;
                    alignment.PointLocation(currentStation, offsetOuter, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                double endX = 0, endY = 0;
                alignment.PointLocation(effectiveEnd, offsetOuter, ref endX, ref endY);
                SafeAddVertex(endX, endY);

                // The inner edge runs backward from the end, so the ring turns at the end without
                // crossing itself. The same range gives samples at 12.5, 11.5 and 10.5, then the
                // exact start 10.001. Closing the polyline joins that point back to the first
                // outer point.
                for (double currentStation = effectiveEnd; currentStation >= effectiveStart; currentStation -= step)
                {
                    double x = 0, y = 0;
                    alignment.PointLocation(currentStation, offsetInner, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                double startX = 0, startY = 0;
                alignment.PointLocation(effectiveStart, offsetInner, ref startX, ref startY);
                SafeAddVertex(startX, startY);

                boundary.Closed = true;

                // Fewer than three distinct vertices enclose no area, so the band is emitted only
                // with at least three.
                if (boundary.NumberOfVertices > 2)
                {
                    _lastCalculatedArea += boundary.Area;

                    btr.AppendEntity(boundary);
                    tr.AddNewlyCreatedDBObject(boundary, true);

                    // The fill uses the configured pattern. It is evaluated before the boundary is
                    // erased, and only the hatch id is returned.
                    Hatch solidFill = new Hatch();
                    btr.AppendEntity(solidFill);
                    tr.AddNewlyCreatedDBObject(solidFill, true);
                    solidFill.SetDatabaseDefaults();
                    solidFill.Normal = Vector3d.ZAxis;
                    solidFill.Elevation = 0.0;
                    solidFill.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)this.DefaultColorIndex);
                    solidFill.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                    ObjectIdCollection loopIds = new ObjectIdCollection { boundary.ObjectId };
                    solidFill.AppendLoop(HatchLoopTypes.Default, loopIds);
                    solidFill.EvaluateHatch(true);
                    boundary.Erase();

                    finalCollection.Add(solidFill.ObjectId);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LBO", ex);
                throw;
            }

            return finalCollection;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
