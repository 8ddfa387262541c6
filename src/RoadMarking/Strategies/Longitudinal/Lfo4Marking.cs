/*
 * Draws the mixed LFO-4 line, a continuous yellow band beside a dashed one, on either side of
 * LateralOffset. InvertSides chooses which side gets which band. Draw first works out both bands'
 * edge offsets and the usable distance range. It then hatches the continuous band, as a ring on
 * closed curves or in overlapping 200 m pieces on open ones. Last, it cuts the dashed band into
 * dash-length sub-curves on every curve. All hatch areas are summed into _lastCalculatedArea,
 * which CalculateArea returns.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal {
    public class Lfo4Marking : Core.Interfaces.IMarkingStrategy {
        
        // =======================================================
        // METADADOS DA NORMA MBST LFO-4
        // =======================================================
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-4";
        public string Description => "Linha Dupla Contínua/Seccionada. Ultrapassagem permitida apenas de um lado.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        public int DefaultColorIndex => 2;
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";

        // Padrões baseados no "dx" do KML (15cm) e "fs" (3m/6m)
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.20;
        
        public string HelpTitle => "LFO-4: Linha Dupla Mista (Contínua/Seccionada)";
        public string HelpDescription => "Linha amarela formada por uma contínua adjacente a uma seccionada. O MBST regulamenta a permissão de ultrapassagem apenas para o sentido de tráfego adjacente à linha seccionada.";
        public string HelpHint => "Norma: Distância (d) entre as linhas de 0,10m a 0,15m. Dica: Utilize a opção 'Inverter Lados' para posicionar a linha tracejada do lado correto da permissão.";
        // =======================================================

        private double _lastCalculatedArea = 0.0;

        /// <summary>
        /// Returns the IDs of both bands' hatches, or only those made before an early return or an
        /// exception.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config) {
            ObjectIdCollection objIds = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            Logger.Info($"[LFO-4] Iniciando Linha Mista via Motor Seguro. Eixo: {axisId} | Invertido: {config.InvertSides}");

            try {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                
                // Obtém geometria com fallback robusto (Resolução de pseudo-polylines e anti-explosão)
                Curve axisCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (axisCurve == null) return objIds;
                
                var refAxis = AxisFactory.Create(tr, axisId);
                // With a reference axis, stations are clamped to the axis and the start moves by
                // InitialOffset. Without one, the configured start and the curve length are used.
                double startK = refAxis != null ? Math.Max(config.StartStation, refAxis.StartStation) + config.InitialOffset : config.StartStation;
                double endK = refAxis != null ? Math.Min(config.EndStation, refAxis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(axisCurve);
                
                if (startK >= endK) return objIds;

                // Cálculo das Distâncias Laterais
                double halfD = config.LineSpacing / 2.0;
                double outerR1 = halfD + config.Width;
                
                // InvertSides flips the sign of both offsets, which swaps the sides. At offset 0
                // with the defaults, the continuous band spans -0.25 to -0.10 and the dashed band
                // 0.10 to 0.25, or the mirror image when inverted.
                double leftInner = config.LateralOffset + (config.InvertSides ? halfD : -halfD);
                double leftOuter = config.LateralOffset + (config.InvertSides ? outerR1 : -outerR1);

                double rightInner = config.LateralOffset + (config.InvertSides ? -halfD : halfD);
                double rightOuter = config.LateralOffset + (config.InvertSides ? -outerR1 : outerR1);

                // Max and Min place the larger offset first on either side, so each hatch call
                // gets its edges in the same order.
                double LCont_L = Math.Max(leftInner, leftOuter);
                double LCont_R = Math.Min(leftInner, leftOuter);

                double LSec_L = Math.Max(rightInner, rightOuter);
                double LSec_R = Math.Min(rightInner, rightOuter);

                bool isClosed = axisCurve.Closed || axisCurve is Circle || axisCurve is Ellipse;

                // Pré-calcula limites úteis usados pelas duas bandas
                double totalLen = LongitudinalGeometryEngine.GetCurveLength(axisCurve);
                // Both bands share these distances, which come from subtracting the axis start
                // station.
                double startDist = Math.Max(0, startK - (refAxis != null ? refAxis.StartStation : 0));
                double endDist = Math.Min(totalLen, endK - (refAxis != null ? refAxis.StartStation : 0));
                // The 0.001 margin applies only to open curves. On a closed curve, the dashed loop
                // below uses the unclipped range.
                if (!isClosed) {
                    // Margem de segurança: evita chegar exatamente ao fim do alinhamento
                    if (startDist < 0.001) startDist = 0.001;
                    if (endDist > totalLen - 0.001) endDist = totalLen - 0.001;
                }

                // 1. Banda Contínua 
                // Linha Contínua necessita de continuidade absoluta nos vértices internos, 
                // usando a técnica de Chunking (Costura) para evitar o crash de coordenadas de Arc.
                if (isClosed) {
                    Logger.Info($"[LFO-4] Contínua: Topologia Fechada (Donut)");
                    // On a closed curve, the continuous band is one ring over the whole length and
                    // ignores the station range.
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, axisCurve, LCont_L, LCont_R, objIds, DefaultColorIndex);
                } else {
                    Logger.Info($"[LFO-4] Contínua: Topologia Aberta (Chunking)");
                    double chunkSize = 200.0;
                    double overlap = 0.005;
                    double s = startDist;
                    
                    // The pieces overlap by 0.005 at each seam. For example, on a 450 m open curve
                    // they are 0.001–200.001, 199.996–399.996 and 399.991–449.999.
                    while (s < endDist) {
                        double e = Math.Min(s + chunkSize, endDist);
                        using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s, e)) {
                            _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, LCont_L, LCont_R, objIds, DefaultColorIndex);
                        }
                        // Without this exit, the loop would step back by the overlap at the end
                        // and never finish.
                        if (Math.Abs(e - endDist) < 0.001) break;
                        s = e - overlap;
                    }
                }

                // 2. Banda Seccionada 
                Logger.Info($"[LFO-4] Gerando banda seccionada...");
                // Dash and gap are floored at 0.1, so a zero or negative entry cannot stall the
                // loop.
                double dashLen = Math.Max(config.DashLength, 0.1);
                double spacing = Math.Max(config.Spacing, 0.1);
                double s2 = startDist;

                // Dashes start every dashLen + spacing from startDist. With 3 and 6 on an open
                // curve, they start at 0.001, 9.001 and 18.001. Closed curves are dashed this way
                // as well.
                while (s2 < endDist) {
                    double e2 = Math.Min(s2 + dashLen, endDist);
                    // A final remainder shorter than 0.1 is dropped rather than drawn as a sliver.
                    if (e2 - s2 < 0.1) break;
                    using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s2, e2)) {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, LSec_L, LSec_R, objIds, DefaultColorIndex);
                    }
                    s2 += dashLen + spacing;
                }
                
                axisCurve.Dispose(); 
                Logger.Info($"[LFO-4] Desenho concluído com sucesso. {objIds.Count} objetos gerados.");

            } catch (Exception ex) { 
                // Errors are logged and not rethrown, so partial output is returned.
                Logger.Error($"[LFO-4] Erro crítico na geração", ex); 
            }

            return objIds;
        }

        /// <summary>
        /// Ignores its arguments and gives the total from the latest Draw on this instance.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) { 
            return _lastCalculatedArea; 
        }
    }
}
