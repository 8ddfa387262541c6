/*
 * Draws a continuous edge line of width config.Width along an axis as hatched bands and sums the
 * area reported for each band. The axis curve and its station range come from
 * LongitudinalGeometryEngine and AxisFactory, and the configured start and end stations are
 * clipped to the axis's own range. A closed curve is hatched as one ring between two offsets in a
 * single call. An open curve is cut into 200 m slices that are hatched one after another.
 * CalculateArea only returns the total kept from the last Draw on the same instance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Adapters;
using RoadMarking.Infrastructure;
using Autodesk.AutoCAD.Colors;

namespace RoadMarking.Strategies.Longitudinal
{
    public class LboMarking : IMarkingStrategy
    {
        /// <summary>
        /// Running total of band areas from the last Draw, reset at its start and read back by
        /// CalculateArea.
        /// </summary>
        private double _lastCalculatedArea = 0;

        // Metadados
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
        public int DefaultColorIndex => 7; // Branco
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        // Ajuda UI
        public string HelpTitle => "LBO: Linha de Bordo (Contínua)";
        public string HelpDescription => "Linha branca contínua. O MBST define que demarca o limite lateral da pista de rolamento, separando-a do acostamento, ciclovia, canteiro central ou calçada.";
        public string HelpHint => "Norma: Largura (l) de 0,10m a 0,20m. Dica: Utilize o 'Offset Lateral' no plugin para deslocar a linha do centro geométrico para a extremidade exata do pavimento.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            Logger.Info($"[LBO] Iniciando desenho via Motor Geométrico Seguro. Eixo ID: {axisId}");

            try
            {
                // 1. Obtém o Espaço onde as linhas serão desenhadas
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);

                // 2. Extração isolada da curva base
                Autodesk.AutoCAD.DatabaseServices.Curve baseCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                
                if (baseCurve == null)
                {
                    Logger.Info("[LBO] Falha ao extrair ou converter curva base.");
                    return generatedObjects;
                }

                // Inicializa o adaptador só pra pegar os limites do eixo
                IReferenceAxis axisContext = AxisFactory.Create(tr, axisId);
                // With an axis adapter, the start is the later of the configured and axis start
                // stations plus InitialOffset, and the end is the earlier of the two end stations.
                // Without an adapter, the configured start is used as is and the end is the curve
                // length.
                double sStart = axisContext != null ? System.Math.Max(config.StartStation, axisContext.StartStation) + config.InitialOffset : config.StartStation;
                double sEnd = axisContext != null ? System.Math.Min(config.EndStation, axisContext.EndStation) : LongitudinalGeometryEngine.GetCurveLength(baseCurve);

                // An empty or inverted range draws nothing.
                if (sStart >= sEnd) return generatedObjects;
                
                // Offsets das duas bordas da faixa
                double halfWidth = config.Width / 2.0;
                // The band's two edges sit half a width either side of the lateral offset: offset
                // 0 and width 0.15 give +0.075 and −0.075.
                double leftOffset = config.LateralOffset + halfWidth;
                double rightOffset = config.LateralOffset - halfWidth;

                // =========================================================
                // TRAJETO A (Fechado / Rotatória) - Anéis Independentes
                // =========================================================
                if (baseCurve.Closed || baseCurve is Circle || baseCurve is Ellipse)
                {
                    Logger.Info("[LBO] Topologia Fechada. Gerando anéis independentes...");
                    
                    double area1 = LongitudinalGeometryEngine.GenerateDonutHatch(tr, btr, baseCurve, leftOffset, rightOffset, generatedObjects, DefaultColorIndex);
                    
                    _lastCalculatedArea += area1;
                    baseCurve.Dispose();
                    return generatedObjects;
                }

                // =========================================================
                // TRAJETO B (Aberto) - Fatiamento Seguro
                // =========================================================
                Logger.Info("[LBO] Topologia Aberta. Fatiando e soldando...");
                
                // Stations become distances along the curve by subtracting the axis start station
                // and clamping to 0…curve length. For example, an axis starting at 1000, a range
                // of 1050–1600 and an 800 m curve give 50 to 600.
                double curveStart = System.Math.Max(0, sStart - (axisContext != null ? axisContext.StartStation : 0.0));
                double curveEnd = LongitudinalGeometryEngine.GetCurveLength(baseCurve);
                double curveStop = System.Math.Min(curveEnd, sEnd - (axisContext != null ? axisContext.StartStation : 0.0));

                if (curveStart < 0.001) curveStart = 0.001;
                if (curveStop > curveEnd - 0.001) curveStop = curveEnd - 0.001;

                // Fatias de 200 metros
                double stepSize = 200.0; 
                double overlap = 0.005; // 5mm de sobreposição entre fatias
                double curCursor = curveStart;

                // With 50 to 600 the slices are 50–250, 249.995–449.995 and 449.99–600. The loop
                // stops once a slice ends within 0.001 of curveStop, and does not run at all if
                // the start is already past the stop.
                while (curCursor < curveStop)
                {
                    double chunkEnd = System.Math.Min(curCursor + stepSize, curveStop);
                    
                    // Each temporary slice curve is disposed after its band is hatched.
                    using (Autodesk.AutoCAD.DatabaseServices.Curve subCurve = LongitudinalGeometryEngine.GetSubCurve(baseCurve, curCursor, chunkEnd))
                    {
                        double area1 = LongitudinalGeometryEngine.GenerateStitchedHatch(tr, btr, subCurve, leftOffset, rightOffset, generatedObjects, DefaultColorIndex);
                        
                        _lastCalculatedArea += area1;
                    }

                    if (System.Math.Abs(chunkEnd - curveStop) < 0.001) break;
                    // Stepping back by overlap makes each slice start 5 mm before the previous one
                    // ended, so consecutive bands overlap rather than meeting edge to edge.
                    curCursor = chunkEnd - overlap;
                }

                baseCurve.Dispose();
                Logger.Info($"[LBO] Desenho concluído com sucesso. {generatedObjects.Count} objetos gerados.");
            }
            catch (System.Exception ex)
            {
                // Errors are logged and the ids gathered so far are returned. The area keeps
                // whatever slices were summed before the failure.
                Logger.Error("[LBO] Erro crítico durante o desenho da linha de bordo.", ex);
            }

            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Ignores its arguments and returns the total from the latest Draw.
            return _lastCalculatedArea;
        }
    }
}
