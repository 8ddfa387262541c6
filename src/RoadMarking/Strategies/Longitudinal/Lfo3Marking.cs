/*
 * Draws the LFO-3 double continuous yellow line as two parallel hatched bands, one on each side of
 * LateralOffset. It also keeps their summed painted area. Station clamping, the ring path for
 * closed curves and the 200 m overlapping walk for open curves follow the same steps as the
 * single-line strategies. The difference is that each ring or piece is hatched twice, once per
 * band. _lastCalculatedArea is reset by every Draw and returned unchanged by CalculateArea.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal {
    public class Lfo3Marking : Core.Interfaces.IMarkingStrategy {
        
        // =======================================================
        // METADADOS DA NORMA MBST LFO-3
        // =======================================================
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-3";
        public string Description => "Linha dupla contínua. Ultrapassagem proibida nos dois sentidos.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        // Padrões Seguros para Dupla Contínua
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0; 
        public double DefaultSpacing => 6.0; 
        public double DefaultLineSpacing => 0.10; 
        public int DefaultColorIndex => 2;
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";
        
        public string HelpTitle => "LFO-3: Linha Dupla Contínua";
        public string HelpDescription => "Duas linhas amarelas contínuas e paralelas. O MBST define que proíbe rigorosamente a ultrapassagem e a transposição em ambos os sentidos da via.";
        public string HelpHint => "Norma: Empregada em vias com largura pavimentada igual ou superior a 7,0m. A distância (d) entre as linhas é de 0,10m a 0,15m, assim como a largura (l) de cada faixa.";
        // =======================================================

        private double _lastCalculatedArea = 0.0;

        /// <summary>
        /// The result lists the hatch IDs of both bands. It is empty when the curve is null or the
        /// station range is empty.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config) {
            ObjectIdCollection objIds = new ObjectIdCollection();
            // The total starts at zero, so only this axis's two bands are counted.
            _lastCalculatedArea = 0;

            Logger.Info($"[LFO-3] Iniciando desenho duplo contínuo via Motor Geométrico. Eixo ID: {axisId}");

            try {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                
                // Obtém geometria com fallback robusto (Nunca explode corredores de alinhamento)
                Curve axisCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (axisCurve == null) return objIds;

                var refAxis = AxisFactory.Create(tr, axisId);
                // With a reference axis, the range is clamped to the axis stations and the start
                // moves forward by InitialOffset. Without one, the configured start and the full
                // curve length are used.
                double startK = refAxis != null ? Math.Max(config.StartStation, refAxis.StartStation) + config.InitialOffset : config.StartStation;
                double endK = refAxis != null ? Math.Min(config.EndStation, refAxis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(axisCurve);

                // When the start is at or after the end, nothing is drawn.
                if (startK >= endK) return objIds;

                // Cálculo das Distâncias Laterais (LINHAS CONTÍNUAS)
                double innerL1 = config.LateralOffset - (config.LineSpacing / 2.0) - config.Width;                 
                double innerR1 = config.LateralOffset - (config.LineSpacing / 2.0);                 

                double innerL2 = config.LateralOffset + (config.LineSpacing / 2.0);                 
                double innerR2 = config.LateralOffset + (config.LineSpacing / 2.0) + config.Width;

                if (axisCurve.Closed || axisCurve is Circle || axisCurve is Ellipse) {
                    // Each band gets its own ring hatch, so the area is the sum of both.
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, axisCurve, innerL1, innerR1, objIds, DefaultColorIndex);
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, axisCurve, innerL2, innerR2, objIds, DefaultColorIndex);
                    axisCurve.Dispose();
                    return objIds;
                }

                // Stations become curve distances by subtracting the axis start station, clipped
                // to 0 and to the curve length.
                double startDist = Math.Max(0, startK - (refAxis != null ? refAxis.StartStation : 0));
                double totalLen = LongitudinalGeometryEngine.GetCurveLength(axisCurve);
                double endDist = Math.Min(totalLen, endK - (refAxis != null ? refAxis.StartStation : 0));
                
                // Keeping 0.001 back from each end stops a piece from being cut exactly at the
                // curve's end points.
                if (startDist < 0.001) startDist = 0.001;
                if (endDist > totalLen - 0.001) endDist = totalLen - 0.001;

                double chunkSize = 200.0;
                double overlap = 0.005;
                double s = startDist;

                // Pieces are at most 200 m long, and each new piece begins 0.005 before the
                // previous end. Both bands are cut from the same sub-curve, so their pieces line
                // up.
                while (s < endDist) {
                    double e = Math.Min(s + chunkSize, endDist);
                    
                    using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s, e)) {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, innerL1, innerR1, objIds, DefaultColorIndex);
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, innerL2, innerR2, objIds, DefaultColorIndex);
                    }
                    
                    // This exit is needed once the last piece ends at endDist; otherwise stepping
                    // back by the overlap would repeat that piece forever.
                    if (Math.Abs(e - endDist) < 0.001) break;
                    s = e - overlap;
                }
                
                axisCurve.Dispose();
                Logger.Info($"[LFO-3] Desenho concluído com sucesso. {objIds.Count} objetos gerados.");
            } catch (Exception ex) {
                // Logged and swallowed, so a failure returns the IDs created so far and leaves the
                // partial area in place.
                Logger.Error($"[LFO-3] Erro crítico na geração dupla", ex);
            }

            return objIds;
        }

        /// <summary>
        /// The arguments are unused, and the value comes from the latest Draw on this instance.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) { 
            return _lastCalculatedArea; 
        }
    }
}
