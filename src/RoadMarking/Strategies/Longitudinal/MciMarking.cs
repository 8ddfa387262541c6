/*
 * Draws a bike-lane marking as three parallel bands along a curve: an outer white border, a red
 * fill and an inner white border. Draw builds the curve from two points or from the selected axis
 * and converts stations into distances along it. It then computes each band's pair of offsets and
 * hands them to LongitudinalGeometryEngine, which creates the entities and returns their area. The
 * area is summed into _lastCalculatedArea. CalculateArea only returns that field, so it reflects
 * the most recent Draw call.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;
using System;

namespace RoadMarking.Strategies.Longitudinal
{
    /// <summary>
    /// Estratégia para a Marcação de Ciclofaixa (MCI).
    /// Norma: MBST (Manual Brasileiro de Sinalização de Trânsito).
    /// </summary>
    public class MciMarking : IMarkingStrategy
    {
        /// <summary>
        /// Reset at the start of every Draw call and summed from each band's returned area.
        /// </summary>
        private double _lastCalculatedArea = 0.0;

        public string Category => "Longitudinais";
        public string DisplayName => "MCI";
        public string Description => "Marcação de Ciclofaixa (Bordas Brancas e Miolo Vermelho).";
        
        public string WidthLabel => "Largura da Borda (m):";
        public string DashLengthLabel => "Não utilizado";
        public string SpacingLabel => "Não utilizado";
        public string LineSpacingLabel => "Largura Total da Ciclofaixa (m):";

        public double DefaultWidth => 0.10;
        public double DefaultDashLength => 0.0;
        public double DefaultSpacing => 0.0;
        public double DefaultLineSpacing => 1.50;
        
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "MCI: Marcação de Ciclofaixa";
        public string HelpDescription => "Pintura composta por linhas de bordo brancas com preenchimento da área de circulação em vermelho, demarcando o espaço exclusivo para bicicletas, conforme o MBST.";
        public string HelpHint => "Norma: A largura mínima recomendada para a ciclofaixa é de 1,50m (unidirecional). A linha de bordo branca (LBO) deve ter entre 0,10m e 0,15m.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config)
        {
            ObjectIdCollection output = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;
            Logger.Info($"[MCI] Iniciando desenho de Ciclofaixa via Motor Seguro. Modo: {config.Mode}");

            try
            {
                // Entities go into the current space of the axis's database, opened for write in
                // the caller's transaction.
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);
                Curve originalCurve = null;
                double sDist = 0, eDist = 0;

                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Both points at the origin count as no input, and nothing is drawn.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return output;
                    originalCurve = new Line(config.Point1, config.Point2);
                    sDist = 0;
                    eDist = LongitudinalGeometryEngine.GetCurveLength(originalCurve);
                }
                else
                {
                    originalCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                    if (originalCurve == null) return output;
                    var axis = RoadMarking.Core.Adapters.AxisFactory.Create(tr, axisId);
                    // The station window is clipped to the axis's range, and InitialOffset is
                    // added to the start. For an axis at 1000..1500, a config of 900..1200 and an
                    // offset of 5, the window is 1005..1200, which gives distances 5..200.
                    double sStationAbs = axis != null ? Math.Max(config.StartStation, axis.StartStation) + config.InitialOffset : config.StartStation;
                    double eStationAbs = axis != null ? Math.Min(config.EndStation, axis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(originalCurve);

                    if (sStationAbs >= eStationAbs) { originalCurve.Dispose(); return output; }
                    sDist = Math.Max(0.0, sStationAbs - (axis != null ? axis.StartStation : 0.0));
                    eDist = Math.Min(LongitudinalGeometryEngine.GetCurveLength(originalCurve), eStationAbs - (axis != null ? axis.StartStation : 0.0));
                }

                // --- LÓGICA GEOMÉTRICA DE DUAS FAIXAS BRANCAS E UMA VERMELHA ---
                double w = Math.Max(config.Width, 0.05); 
                // The spacing floor is 0.50, and the border width has a floor of 0.05.
                double totalSpacing = Math.Max(config.LineSpacing, 0.50);

                // Inversão de lado se necessário
                double sOffset = config.InvertSides ? -config.LateralOffset : config.LateralOffset;

                // With offset 0, spacing 1.50 and width 0.10, the outer band runs 0.75..0.65 and
                // the inner band -0.65..-0.75. The red band fills 0.65..-0.65, which is 1.30 wide.
                double halfSpacing = totalSpacing / 2.0;
                double x_ext = sOffset + halfSpacing;
                double x_int = sOffset - halfSpacing;

                // Faixa 1 (Externa)
                double rOut1 = x_ext;             
                double lOut1 = x_ext - w;         

                // Faixa 2 (Interna)
                double rIn2 = x_int + w;
                double lIn2 = x_int;        

                // Preenchimento vermelho entre as bordas
                double redR = lOut1;
                double redL = rIn2;

                // Closed shapes are drawn whole, so the station window is ignored for them.
                bool isClosedShape = originalCurve.Closed || originalCurve is Circle || originalCurve is Ellipse;
                if (!isClosedShape)
                {
                    // Open curves keep the range 0.001 inside each physical end.
                    if (sDist < 0.001) sDist = 0.001;
                    double curveLen = LongitudinalGeometryEngine.GetCurveLength(originalCurve);
                    if (eDist > curveLen - 0.001) eDist = curveLen - 0.001;
                }

                // 3. Geração DIRECTA via Offset/SubCurve
                if (isClosedShape)
                {
                    // Closed shape: use original curve directly
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, originalCurve, rOut1, lOut1, output, DefaultColorIndex);
                    // Colour index 1 paints the red fill. The borders always use DefaultColorIndex
                    // (7), whatever colour the config holds.
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, originalCurve, redR, redL, output, 1);
                    _lastCalculatedArea += LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, originalCurve, rIn2, lIn2, output, DefaultColorIndex);
                }
                else
                {
                    // Partial curves: chunk via GetSubCurve (exact sub-curve, no offset inflation!)
                    double chunkSize = 200.0;
                    // Chunks are at most 200 long, and each starts 0.005 before the previous one
                    // ended. Open length 450 gives 0.001–200.001, 199.996–399.996 and
                    // 399.991–449.999.
                    double overlap = 0.005;
                    double d = sDist;
                    while (d < eDist)
                    {
                        double end = Math.Min(d + chunkSize, eDist);
                        // Each chunk is a temporary clone, disposed after its three bands are
                        // generated.
                        using (Curve chunk = LongitudinalGeometryEngine.GetSubCurve(originalCurve, d, end))
                        {
                            _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, chunk, rOut1, lOut1, output, DefaultColorIndex);
                            _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, chunk, redR, redL, output, 1);
                            _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, chunk, rIn2, lIn2, output, DefaultColorIndex);
                        }
                        // The loop stops once a chunk has reached eDist.
                        if (Math.Abs(end - eDist) < 0.001) break;
                        d = end - overlap; // overlap to avoid gaps
                    }
                }
                originalCurve.Dispose();
                Logger.Info($"[MCI] Ciclofaixa desenhada com sucesso! {output.Count} objetos criados.");
            }
            catch (Exception ex) { Logger.Error($"[MCI] Erro crítico na geração", ex); }
            // Returns the IDs of every entity created, including those appended before an
            // exception was logged.
            return output;
        }

        /// <summary>
        /// The arguments are ignored; the result is the total from the last Draw call.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
