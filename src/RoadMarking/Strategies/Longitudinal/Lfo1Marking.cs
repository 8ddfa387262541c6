/*
 * Draws the single continuous yellow LFO-1 line as hatched bands along an axis curve and keeps the
 * painted area for later reading. Draw turns the configured stations into distances along the
 * curve. A closed curve is hatched as one ring. An open curve is walked in overlapping 200 m
 * pieces, and each piece is hatched between two lateral offsets. Every hatch call returns an area
 * that is added to _lastCalculatedArea, so CalculateArea reports only the most recent Draw on the
 * same instance.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal {
    public class Lfo1Marking : Core.Interfaces.IMarkingStrategy {
        
        // =======================================================
        // METADADOS DA NORMA MBST LFO-1
        // =======================================================
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-1";
        public string Description => "Linha de Divisão de Fluxos Opostos. Regulamenta proibição de ultrapassagem.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        // Padrões Seguros
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0; 
        public double DefaultSpacing => 6.0; 
        public double DefaultLineSpacing => 0.10; 
        public int DefaultColorIndex => 2;
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";
        
        public string HelpTitle => "LFO-1: Linha de Divisão de Fluxos Opostos (Contínua)";
        public string HelpDescription => "Linha amarela contínua. Segundo o MBST, separa movimentos veiculares de sentidos opostos e proíbe a ultrapassagem.";
        public string HelpHint => "Norma: Largura (l) varia de 0,10m a 0,15m. Utilizada em vias com largura inferior a 7,0m.";
        // =======================================================

        private double _lastCalculatedArea = 0.0;

        /// <summary>
        /// Returns the IDs of the created hatches. On a null curve, an empty range or an exception,
        /// the collection holds only what was added before that point.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config) {
            ObjectIdCollection objIds = new ObjectIdCollection();
            // The area is reset on each call, so a previous axis never adds to this total.
            _lastCalculatedArea = 0;

            Logger.Info($"[LFO-1] Iniciando desenho via Motor Geométrico Seguro. Eixo ID: {axisId}");

            try {
                // New entities go into whichever space is current in the axis's database, opened
                // for write in the caller's transaction.
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                
                // 1. Obtém geometria com fallback robusto (Nunca explode corredores de alinhamento)
                Curve axisCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (axisCurve == null) return objIds;

                var refAxis = AxisFactory.Create(tr, axisId);
                // With a reference axis, the start is clamped to the axis start and then shifted
                // by InitialOffset. For example, StartStation 1000, axis start 980 and
                // InitialOffset 5 give startK 1005. Without a reference axis, StartStation is used
                // as a plain distance and InitialOffset is ignored.
                double startK = refAxis != null ? Math.Max(config.StartStation, refAxis.StartStation) + config.InitialOffset : config.StartStation;
                double endK = refAxis != null ? Math.Min(config.EndStation, refAxis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(axisCurve);

                if (startK >= endK) return objIds;

                // Cálculo das Distâncias Laterais
                double halfW = config.Width / 2.0;
                // The band is centred on LateralOffset. At offset 0 with width 0.15, its edges sit
                // at +0.075 and -0.075.
                double innerL = config.LateralOffset + halfW;
                double innerR = config.LateralOffset - halfW;

                // 2. Fechadas = Donut Nativo / Abertas = Robust Chunking (Blindagem Anti-Crash)
                if (axisCurve.Closed || axisCurve is Circle || axisCurve is Ellipse) {
                    // A closed curve is hatched in one pass over its whole length, and the station
                    // range is not applied.
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, axisCurve, innerL, innerR, objIds, DefaultColorIndex);
                    axisCurve.Dispose();
                    return objIds;
                }

                // Para segmentos abertos, corta em blocos de 200m e costura com overlap de 0.005m
                double startDist = Math.Max(0, startK - (refAxis != null ? refAxis.StartStation : 0));
                double totalLen = LongitudinalGeometryEngine.GetCurveLength(axisCurve);
                double endDist = Math.Min(totalLen, endK - (refAxis != null ? refAxis.StartStation : 0));
                
                // Both ends are kept 0.001 inside the curve, so a piece is never cut exactly at an
                // end point.
                if (startDist < 0.001) startDist = 0.001;
                if (endDist > totalLen - 0.001) endDist = totalLen - 0.001;

                double chunkSize = 200.0;
                double overlap = 0.005;
                double s = startDist;

                // For a 450 m curve, the pieces are 0.001–200.001, 199.996–399.996 and
                // 399.991–449.999. Each piece begins 0.005 before the previous end, so
                // neighbouring hatches overlap.
                while (s < endDist) {
                    double e = Math.Min(s + chunkSize, endDist);
                    
                    using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s, e)) {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, innerL, innerR, objIds, DefaultColorIndex);
                    }
                    
                    // Without this exit, s would drop 0.005 below endDist on every pass and the
                    // loop would never end.
                    if (Math.Abs(e - endDist) < 0.001) break;
                    s = e - overlap; // emenda (Stitching)
                }
                
                axisCurve.Dispose();
                Logger.Info($"[LFO-1] Desenho concluído com sucesso. {objIds.Count} objetos gerados.");
            } catch (Exception ex) {
                // Errors are logged and swallowed, and the caller still receives any IDs already
                // added.
                Logger.Error($"[LFO-1] Erro crítico", ex);
            }

            return objIds;
        }

        /// <summary>
        /// Both arguments are ignored and the total from the last Draw is returned, so call this
        /// after Draw on the same instance.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) { 
            return _lastCalculatedArea; 
        }
    }
}
