/*
 * Builds a dashed longitudinal line along a Civil 3D alignment. Each dash is traced as a closed
 * polyline band of width config.Width centred on config.LateralOffset, sampled every metre so that
 * it follows curves. Dashes repeat every dash length plus spacing between the clamped start and
 * end stations. All dash outlines become loops of one hatch in the configured colour and pattern,
 * and then the outlines are erased, so the hatch is the only object returned. Their summed area is
 * kept for CalculateArea, and any failure is logged and rethrown.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies
{
    /// <summary>
    /// Estratégia para LFO-2: Linha de Fronteira Seccionada (faixa contínua engrossada com traços regulares).
    /// Geometriza a linha na trajetória (Alinhamento Geometria Civil 3D) usando hachura sólida.
    /// </summary>
    public class Lfo2Marking : IMarkingStrategy
    {
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-2";
        public string Description => "Linha amarela seccionada. Permite a ultrapassagem.";

        public int DefaultColorIndex => 2; // Yellow
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.0;

        public string HelpTitle => "LFO-2: Divisão de Fluxos Opostos (Seccionada)";
        public string HelpDescription => "Linha amarela simples e tracejada. Separa fluxos de sentidos opostos indicando que a ultrapassagem e os deslocamentos laterais são permitidos, desde que realizados com segurança.";
        public string HelpHint => "A relação Traço/Espaço (t/e) varia com a velocidade (ex: V ≤ 60 km/h usa 3m / 3m; V > 60 km/h usa 4m / 12m ou 3m / 9m).";

        /// <summary>
        /// Reset at the start of Draw and summed from the outlines before they are erased.
        /// </summary>
        private double _lastCalculatedArea;

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection result = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            // Unlike the transverse strategy, this one always needs an alignment and returns an
            // empty collection without one.
            Alignment align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (align == null)
                return result;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(align.Database.CurrentSpaceId, OpenMode.ForWrite);

            // l (Espessura da linha)
            double lineThickness = config.Width; 
            // The band straddles the lateral offset: with l 0.15 at offset 0, the edges are at
            // +0.075 and -0.075.
            double halfWidth = lineThickness / 2.0;
            double leftOffset = config.LateralOffset + halfWidth;
            double rightOffset = config.LateralOffset - halfWidth;

            // Truque topográfico para capturar mesmo se for igual ao início exato
            double startStation = Math.Max(config.StartStation, align.StartingStation);
            double endStation = Math.Min(config.EndStation, align.EndingStation);
            
            startStation += config.InitialOffset;
            
            // Stations within 0.001 of either alignment end are pulled inward by 0.001, so
            // PointLocation is never asked for the exact end stations.
            if (Math.Abs(startStation - align.StartingStation) < 0.001) 
                startStation += 0.001;

            if (Math.Abs(endStation - align.EndingStation) < 0.001) 
                endStation -= 0.001;

            // A range that is empty or reversed after the clamping and nudging produces no dashes.
            if (startStation >= endStation) return result;

            // Fixando pela rigorosa NBR 11862 e DER-PR (Localmente a cada 1.0m):
            double stepAlong = 1.0;
            
            // t = Traço de interrupção
            double dashLength = Math.Max(config.DashLength, 0.1);
            
            // e = Espaço (ex: 3m, 4m ou 12m)
            double currentSpacing = Math.Max(config.Spacing, 0.1);

            try
            {
                Logger.Info($"Gerando traços LFO-2. Offset Lateral: {config.LateralOffset}m");

                ObjectIdCollection dashObjects = new ObjectIdCollection();

                // Vamos criar várias Polylines menores (blocos de traços no eixo formando a tira)
                // Cada traço tem comprimento 't'
                while (startStation < endStation)
                {
                    double nextStation = Math.Min(startStation + dashLength, endStation);
                    
                    // A tail shorter than 0.1 ends the walk instead of producing a sliver dash.
                    if (nextStation - startStation < 0.1) break;

                    Polyline dashBoundary = new Polyline();
                    
                    // These locals are declared again for every dash, so the local function below
                    // always writes into the current dashBoundary.
                    int vertexIndex = 0;
                    Point2d lastAddedPoint = new Point2d(0, 0);
                    bool isFirstPoint = true;

                    // Skips any point within 0.0001 of the previous vertex, such as the exact end
                    // station when it falls on a sample, so the polyline gets no zero-length
                    // segments.
                    void SafeAddVertex(double x, double y)
                    {
                        Point2d p = new Point2d(x, y);
                        if (isFirstPoint || p.GetDistanceTo(lastAddedPoint) > 0.0001)
                        {
                            dashBoundary.AddVertexAt(vertexIndex++, p, 0, 0, 0);
                            lastAddedPoint = p;
                            isFirstPoint = false;
                        }
                    }

                    // Contorno do traço (Retângulo de comprimento t e largura l)
                    // 1. Travessa do bordo esquerdo (de início a fim do segmento)
                    for (double curSta = startStation; curSta < nextStation; curSta += stepAlong)
                    {
                        double cx = 0, cy = 0;
                        align.PointLocation(curSta, leftOffset, ref cx, ref cy);
                        SafeAddVertex(cx, cy);
                    }
                    
                    // 2. Fecha a ponta do traço (na estaca final)
                    {
                        double cx = 0, cy = 0;
                        align.PointLocation(nextStation, leftOffset, ref cx, ref cy);
                        SafeAddVertex(cx, cy);
                    }
                    
                    // 3. Fecha o leito inferior do traço
                    {
                        double cx = 0, cy = 0;
                        align.PointLocation(nextStation, rightOffset, ref cx, ref cy);
                        SafeAddVertex(cx, cy);
                    }
                    
                    // 4. Retorna pelo bordo direito do traço
                    for (double curSta = nextStation - stepAlong; curSta > startStation; curSta -= stepAlong)
                    {
                        double cx = 0, cy = 0;
                        align.PointLocation(curSta, rightOffset, ref cx, ref cy);
                        SafeAddVertex(cx, cy);
                    }
                    
                    // 5. Fecha a ponta do traço (retorno na estaca inicial para fechar a polyline)
                    {
                        double cx = 0, cy = 0;
                        align.PointLocation(startStation, rightOffset, ref cx, ref cy);
                        SafeAddVertex(cx, cy);
                    }

                    dashBoundary.Closed = true;

                    // Outlines that collapsed to two vertices or fewer are not added to the
                    // drawing and do not count toward the area.
                    if (dashBoundary.NumberOfVertices > 2)
                    {
                        _lastCalculatedArea += dashBoundary.Area;

                        btr.AppendEntity(dashBoundary);
                        tr.AddNewlyCreatedDBObject(dashBoundary, true);
                        dashObjects.Add(dashBoundary.ObjectId);
                    }

                    // Salto acumulado: Traço (t) + Espaço (e)
                    startStation += dashLength + currentSpacing;
                }

                // Se todos os traços da linha engrossada forem criados, unificamos todos com uma Hachura SÓLIDA perfeita!
                if (dashObjects.Count > 0)
                {
                    Logger.Info($"Aplicando hachura em {dashObjects.Count} traços...");
                    
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0;
                    // The colour and pattern come from the config, not from DefaultColorIndex.
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.ColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                    int addedLoops = 0;
                    foreach (ObjectId loopId in dashObjects)
                    {
                        try
                        {
                            // Each outline is a separate outer loop. A loop that fails is logged
                            // and skipped, so the other dashes can still be filled.
                            ObjectIdCollection loopCol = new ObjectIdCollection();
                            loopCol.Add(loopId);
                            hatch.AppendLoop(HatchLoopTypes.Default, loopCol); // Polyline
                            addedLoops++;
                        }
                        catch (System.Exception loopEx)
                        {
                            Logger.Error("Falha ao adicionar loop do traço LFO-2", loopEx);
                        }
                    }

                    // The hatch is evaluated and returned only when at least one loop was
                    // accepted.
                    if (addedLoops > 0)
                    {
                        hatch.EvaluateHatch(true);
                        result.Add(hatch.ObjectId);
                    }

                    // The outlines are erased whatever happened to the hatch, because the finished
                    // marking is meant to be the fill alone.
                    foreach (ObjectId id in dashObjects)
                    {
                        var obj = tr.GetObject(id, OpenMode.ForWrite);
                        obj.Erase();
                    }
                    Logger.Info("Hachura LFO-2 concluída com sucesso.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LFO-2", ex);
                // Unlike the LDP strategy, the exception goes back to the caller after logging, so
                // the caller can abort the transaction.
                throw; // Re-throw to notify the UI controller
            }

            return result;
        }

        /// <summary>
        /// Both arguments are ignored; the value comes from the last Draw on this instance.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
