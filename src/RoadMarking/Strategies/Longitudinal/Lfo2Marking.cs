/*
 * Draws a dashed yellow line along an axis, with painted dashes of length t separated by gaps of
 * length e. Each dash is hatched as a band between two offsets either side of the lateral offset.
 * The station range is clipped to the axis as for the continuous line, converted to distances
 * along the curve, and then walked dash by dash, summing the area reported for each dash.
 * CalculateArea returns that sum from the latest Draw on the same instance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Adapters;
using RoadMarking.Infrastructure;
using Autodesk.AutoCAD.Colors;

namespace RoadMarking.Strategies.Longitudinal
{
    public class Lfo2Marking : IMarkingStrategy
    {
        private double _lastCalculatedArea = 0;

        // Metadados
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-2";
        public string Description => "Linha amarela seccionada. Permite a ultrapassagem.";

        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.0; // Separação Natural
        public int DefaultColorIndex => 2; // Amarelo
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";

        // Ajuda UI
        public string HelpTitle => "LFO-2: Linha de Divisão de Fluxos Opostos (Seccionada)";
        public string HelpDescription => "Linha amarela seccionada (tracejada). Conforme o MBST, separa fluxos opostos indicando que a ultrapassagem e os deslocamentos laterais são permitidos, desde que realizados com segurança.";
        public string HelpHint => "Norma: A relação Traço/Espaço (t/e) varia com a velocidade. Via Urbana (V ≤ 60 km/h): 3m/3m ou 2m/4m. Via Rural (V > 60 km/h): 4m/12m ou 3m/9m.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            Logger.Info($"[LFO-2] Iniciando desenho seccionado via Motor Geométrico Seguro. Eixo ID: {axisId}");

            try
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                Autodesk.AutoCAD.DatabaseServices.Curve baseCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (baseCurve == null) return generatedObjects;

                IReferenceAxis axisContext = AxisFactory.Create(tr, axisId);
                // Same clipping as the continuous line: with an axis adapter the range is narrowed
                // to the axis and shifted by InitialOffset; without one the end is the curve
                // length.
                double sStart = axisContext != null ? System.Math.Max(config.StartStation, axisContext.StartStation) + config.InitialOffset : config.StartStation;
                double sEnd = axisContext != null ? System.Math.Min(config.EndStation, axisContext.EndStation) : LongitudinalGeometryEngine.GetCurveLength(baseCurve);

                if (sStart >= sEnd) return generatedObjects;

                double halfWidth = config.Width / 2.0;
                double leftOffset = config.LateralOffset + halfWidth;
                double rightOffset = config.LateralOffset - halfWidth;

                // Stations become curve distances by subtracting the axis start station and
                // clamping to the curve. Unlike the continuous line, the ends are not pulled
                // inward, and closed curves go through the same dash loop.
                double curveStart = System.Math.Max(0, sStart - (axisContext != null ? axisContext.StartStation : 0.0));
                double curveEnd = LongitudinalGeometryEngine.GetCurveLength(baseCurve);
                double curveStop = System.Math.Min(curveEnd, sEnd - (axisContext != null ? axisContext.StartStation : 0.0));

                // Dash and gap are floored at 0.1, so the cursor always advances by at least 0.2
                // per step.
                double t = System.Math.Max(config.DashLength, 0.1);
                double e = System.Math.Max(config.Spacing, 0.1);

                // Traço seccionado: trecho t pintado seguido de espaço e
                double curCursor = curveStart;
                
                // Example with the defaults t = 3 and e = 6 over 0–20: the dashes are 0–3, 9–12
                // and 18–20, the last cut short at the stop. Over 0–18.05 the last piece would be
                // 0.05 long, under 0.1, and the loop ends without drawing it.
                while (curCursor < curveStop)
                {
                    double chunkEnd = System.Math.Min(curCursor + t, curveStop);
                    
                    if (chunkEnd - curCursor < 0.1) break;
                    
                    using (Autodesk.AutoCAD.DatabaseServices.Curve subCurve = LongitudinalGeometryEngine.GetSubCurve(baseCurve, curCursor, chunkEnd))
                    {
                        double area1 = LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, subCurve, leftOffset, rightOffset, generatedObjects, DefaultColorIndex);
                        _lastCalculatedArea += area1;
                    }

                    // The cursor steps by a full dash plus gap from the dash start, so dash starts
                    // fall at curveStart + k(t+e).
                    curCursor += (t + e);
                }

                baseCurve.Dispose();
                Logger.Info($"[LFO-2] Concluído. {generatedObjects.Count} objetos gerados.");
            }
            catch (System.Exception ex)
            {
                // Errors are logged and the dashes drawn so far are returned.
                Logger.Error("[LFO-2] Erro crítico na geração", ex);
            }

            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Returns the summed dash area from the latest Draw; the arguments are not used.
            return _lastCalculatedArea;
        }
    }
}
