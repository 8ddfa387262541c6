/*
 * Draws the white dashed LMS-2 line by cutting the axis curve into dash-length sub-curves and
 * hatching each one as a band centred on LateralOffset. The station range is converted to
 * distances along the curve. Dashes then repeat every dash plus gap until the end distance. Closed
 * curves take this same dash walk, because there is no ring branch. Each hatch's area is added to
 * _lastCalculatedArea, which CalculateArea returns after Draw.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal {
    public class Lms2Marking : Core.Interfaces.IMarkingStrategy {
        
        // =======================================================
        // METADADOS DA NORMA MBST LMS-2
        // =======================================================
        public string Category => "Longitudinais";
        public string DisplayName => "LMS-2";
        public string Description => "Linha branca seccionada. Permite a transposição e mudança de faixa.";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0; // 3m
        public double DefaultSpacing => 6.0; // Relação t/e inicial (3m/6m)
        public double DefaultLineSpacing => 0.10; 
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";
        
        public string HelpTitle => "LMS-2: Linha de Divisão de Mesmo Sentido (Seccionada)";
        public string HelpDescription => "Linha branca seccionada. Conforme o MBST, separa faixas de trânsito no mesmo sentido de circulação, permitindo a transposição e a mudança de faixa.";
        public string HelpHint => "Norma: Cadência t/e. Via Urbana (V ≤ 60 km/h): 3m/3m ou 2m/4m. Via Rural (V > 60 km/h): 4m/8m ou 3m/9m.";
        // =======================================================

        private double _lastCalculatedArea = 0.0;

        /// <summary>
        /// Returns one hatch ID group per dash drawn, or what was made before an early return or an
        /// exception.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config) {
            ObjectIdCollection objIds = new ObjectIdCollection();
            // Reset here, so the total covers only this call's dashes.
            _lastCalculatedArea = 0;

            Logger.Info($"[LMS-2] Iniciando desenho seccionado via Motor Geométrico Seguro. Eixo ID: {axisId}");

            try {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                
                // 1. Obtém geometria com fallback robusto (Nunca explode corredores de alinhamento)
                Curve axisCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (axisCurve == null) return objIds;

                var refAxis = AxisFactory.Create(tr, axisId);
                // With a reference axis, the range is clamped to the axis stations and the start
                // moves by InitialOffset. Without one, StartStation and the curve length are used
                // directly.
                double startK = refAxis != null ? Math.Max(config.StartStation, refAxis.StartStation) + config.InitialOffset : config.StartStation;
                double endK = refAxis != null ? Math.Min(config.EndStation, refAxis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(axisCurve);

                if (startK >= endK) return objIds;

                // Cálculo das Distâncias Laterais
                double halfW = config.Width / 2.0;
                // The dash is centred on LateralOffset. At width 0.15 and offset 0, its edges are
                // at +0.075 and -0.075.
                double innerL = config.LateralOffset + halfW;
                double innerR = config.LateralOffset - halfW;

                // 2. Banda Seccionada (Linha Tracejada)
                // Como é seccionada, ela é construída por dividir o trajeto espacialmente, 
                // recortando Subcurves de comprimento [t] separadas pelo espaçamento [e].
                // A borda de um recorte gera sua própria tampa, eliminando a quebra Arc->LineArc.
                double startDist = Math.Max(0, startK - (refAxis != null ? refAxis.StartStation : 0));
                double endDist = Math.Min(LongitudinalGeometryEngine.GetCurveLength(axisCurve), endK - (refAxis != null ? refAxis.StartStation : 0));

                // The floor of 0.1 keeps a zero or negative entry from freezing the loop.
                double dashLen = Math.Max(config.DashLength, 0.1);
                double spacing = Math.Max(config.Spacing, 0.1);
                double s = startDist;

                // With dash 3 and gap 6 from 0 to 20, the dashes are 0–3, 9–12 and 18–20. The next
                // start, 27, ends the loop.
                while (s < endDist) {
                    double e = Math.Min(s + dashLen, endDist);
                    if (e - s < 0.1) break; // Evita traços infinitesimais na borda
                    
                    using (Curve sub = LongitudinalGeometryEngine.GetSubCurve(axisCurve, s, e)) {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, sub, innerL, innerR, objIds, DefaultColorIndex);
                    }
                    
                    // Advances by one full dash-plus-gap period measured from the dash start.
                    s += dashLen + spacing;
                }
                
                axisCurve.Dispose();
                Logger.Info($"[LMS-2] Concluído. {objIds.Count} objetos gerados.");
            } catch (Exception ex) {
                // Logged and swallowed, so the caller gets the dashes created before the failure.
                Logger.Error($"[LMS-2] Erro crítico na geração", ex);
            }

            return objIds;
        }

        /// <summary>
        /// Both arguments are unused, and the result is the sum from the latest Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) { 
            return _lastCalculatedArea; 
        }
    }
}
