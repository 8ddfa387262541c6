/*
 * Draws the white continuous LMS-1 line as a hatched band centred on LateralOffset along an axis
 * curve. Draw converts the station range to distances along the curve. It then hatches either a
 * single ring for a closed curve or a chain of overlapping pieces of up to 200 m for an open one.
 * The area returned by each hatch is summed into _lastCalculatedArea, and CalculateArea reads that
 * value back after Draw.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal {
    public class Lms1Marking : Core.Interfaces.IMarkingStrategy {
        
        // =======================================================
        // METADADOS DA NORMA MBST LMS-1
        // =======================================================
        public string Category => "Longitudinais";
        public string DisplayName => "LMS-1";
        public string Description => "Linha branca contínua. Separa movimentos veiculares de mesmo sentido.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        // Padrões Seguros
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0; 
        public double DefaultSpacing => 6.0; 
        public double DefaultLineSpacing => 0.10; 
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";
        
        public string HelpTitle => "LMS-1: Linha de Divisão de Mesmo Sentido (Contínua)";
        public string HelpDescription => "Linha branca contínua. O MBST estabelece que separa faixas de trânsito no mesmo sentido, proibindo a transposição e a mudança de faixa.";
        public string HelpHint => "Norma: Largura (l) de 0,10m a 0,15m. Muito aplicada em aproximações de interseções, trechos em curva perigosos, pontes e viadutos.";
        // =======================================================

        private double _lastCalculatedArea = 0.0;

        /// <summary>
        /// The returned collection holds the created hatch IDs. It is empty when no curve is found
        /// or the range is empty.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config) {
            ObjectIdCollection objIds = new ObjectIdCollection();
            // Each call starts the area again from zero.
            _lastCalculatedArea = 0;

            Logger.Info($"[LMS-1] Iniciando desenho via Motor Geométrico Seguro. Eixo ID: {axisId}");

            try {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                
                // 1. Obtém geometria com fallback robusto (Nunca explode corredores de alinhamento)
                Curve axisCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (axisCurve == null) return objIds;

                var refAxis = AxisFactory.Create(tr, axisId);
                // The start is the later of the configured and axis start stations, plus
                // InitialOffset. The end is the earlier of the two end stations. Without a
                // reference axis, the start is StartStation alone and the end is the curve length.
                double startK = refAxis != null ? Math.Max(config.StartStation, refAxis.StartStation) + config.InitialOffset : config.StartStation;
                double endK = refAxis != null ? Math.Min(config.EndStation, refAxis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(axisCurve);

                if (startK >= endK) return objIds;

                // Cálculo das Distâncias Laterais
                double halfW = config.Width / 2.0;
                // Half the width is placed on each side. At offset 0.5 with width 0.15, the edges
                // are 0.575 and 0.425.
                double innerL = config.LateralOffset + halfW;
                double innerR = config.LateralOffset - halfW;

                // 2. Fechadas = Donut Nativo / Abertas = Robust Chunking (Blindagem Anti-Crash)
                if (axisCurve.Closed || axisCurve is Circle || axisCurve is Ellipse) {
                    // A closed curve gets one ring hatch, and the station range does not limit it.
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, axisCurve, innerL, innerR, objIds, DefaultColorIndex);
                    axisCurve.Dispose();
                    return objIds;
                }

                // Distances are measured from the curve start, found by subtracting the axis start
                // station and clipping to 0 and to the full length.
                double startDist = Math.Max(0, startK - (refAxis != null ? refAxis.StartStation : 0));
                double totalLen = LongitudinalGeometryEngine.GetCurveLength(axisCurve);
                double endDist = Math.Min(totalLen, endK - (refAxis != null ? refAxis.StartStation : 0));
                
                // Both ends stay 0.001 inside the curve so no cut lands on an end point.
                if (startDist < 0.001) startDist = 0.001;
                if (endDist > totalLen - 0.001) endDist = totalLen - 0.001;

                double chunkSize = 200.0;
                double overlap = 0.005;
                double s = startDist;

                // Each piece is at most 200 m and begins 0.005 before the previous end, so the
                // hatches overlap at the seams.
                while (s < endDist) {
                    double e = Math.Min(s + chunkSize, endDist);
                    
                    using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s, e)) {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, innerL, innerR, objIds, DefaultColorIndex);
                    }
                    
                    // Ends the walk at the last piece; otherwise s would sit 0.005 short of
                    // endDist forever.
                    if (Math.Abs(e - endDist) < 0.001) break;
                    s = e - overlap;
                }
                
                axisCurve.Dispose();
                Logger.Info($"[LMS-1] Desenho concluído com sucesso. {objIds.Count} objetos gerados.");
            } catch (Exception ex) {
                // The failure is logged, and any IDs already created are still returned.
                Logger.Error($"[LMS-1] Erro crítico", ex);
            }

            return objIds;
        }

        /// <summary>
        /// Does not use its arguments and returns the sum from the last Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) { 
            return _lastCalculatedArea; 
        }
    }
}
