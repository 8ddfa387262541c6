/*
 * Generates the MFR reversible-lane marking: two parallel dashed bands along an axis curve, one on
 * each side of a lateral offset, hatched into the current space inside the caller's transaction.
 * Draw clips the requested stations to the axis and turns them into distances along the curve. It
 * then steps through dash and gap intervals and hatches both bands on each dash sub-curve. The
 * hatch areas are summed into an instance field that CalculateArea returns, so CalculateArea
 * reports the latest Draw on the same instance and ignores its arguments.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Adapters;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Longitudinal
{
    /// <summary>
    /// Estratégia para parametrizar e gerar a marcação MFR (Faixa Reversível).
    /// Duas linhas amarelas seccionadas (scamp) espaçadas conforme a Norma MBST.
    /// </summary>
    public class MfrMarking : IMarkingStrategy
    {
        /// <summary>
        /// Shared by Draw and CalculateArea, and reset at the start of each Draw, so a reused
        /// instance keeps only the result of its last drawing.
        /// </summary>
        private double _lastCalculatedArea = 0;

        public string Category => "Longitudinais";
        public string DisplayName => "MFR";
        public string Description => "Marcação de Faixa Reversível. Linha dupla seccionada.";

        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.1;

        public int DefaultColorIndex => 2;
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "MFR: Marcação de Faixa Reversível";
        public string HelpDescription => "Duas linhas amarelas seccionadas e paralelas. Segundo o MBST, é utilizada exclusivamente para delimitar faixas que podem ter o seu sentido de circulação invertido temporariamente.";
        public string HelpHint => "Norma: O espaçamento entre as linhas (d) é de 0,10m a 0,15m. Cadência (t/e) típica em vias urbanas (V ≤ 60 km/h) é de 2m/4m.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId axisId, MarkingConfig config)
        {
            var generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0;
            Logger.Info($"[MFR] Iniciando desenho duplo seccionado via Motor Geométrico. Eixo ID: {axisId}");

            try
            {
                var ms = (BlockTableRecord)tr.GetObject(axisId.Database.CurrentSpaceId, OpenMode.ForWrite);

                // 1. Extrair a curva base do Eixo
                var baseCurve = LongitudinalGeometryEngine.GetCleanCurve(tr, axisId);
                if (baseCurve == null) return generatedObjects;

                // 2. Calcular limites de Estaca
                var axis = AxisFactory.Create(tr, axisId);
                // With an axis, the start is the later of the requested and axis start stations
                // plus InitialOffset. Without an axis, the requested start is used with no offset.
                double startStation = axis != null ? Math.Max(config.StartStation, axis.StartStation) + config.InitialOffset : config.StartStation;
                // Without an axis, the end is the curve length, so stations are measured as
                // distances from the curve's start.
                double endStation = axis != null ? Math.Min(config.EndStation, axis.EndStation) : LongitudinalGeometryEngine.GetCurveLength(baseCurve);

                // An empty or inverted range returns an empty collection and draws nothing.
                if (startStation >= endStation) return generatedObjects;

                // 3. Calcular os offsets absolutos considerando LATERALOFFSET (Centro do Eixo)
                // A linha esquerda (A) ocupa de halfSpacing até halfSpacing + Width
                // A linha direita (B) ocupa de -halfSpacing até -(halfSpacing + Width)
                double halfSpacing = config.LineSpacing / 2.0;
                // Example: LateralOffset 0, LineSpacing 0.1 and Width 0.15 give halfSpacing 0.05
                // and edgeA 0.20. Band A then spans -0.20 to -0.05 and band B spans 0.05 to 0.20,
                // leaving a 0.10 gap between them.
                double edgeA = halfSpacing + config.Width;

                // Linha Esquerda
                double off_baseA = config.LateralOffset - halfSpacing;
                double off_topA = config.LateralOffset - edgeA;
                // Min and Max order the two edges so the hatch call gets the upper bound first,
                // whatever the signs of the width or the offset.
                double y_maxA = Math.Max(off_baseA, off_topA);
                double y_minA = Math.Min(off_baseA, off_topA);

                // Linha Direita
                double off_baseB = config.LateralOffset + halfSpacing;
                double off_topB = config.LateralOffset + edgeA;
                double y_maxB = Math.Max(off_baseB, off_topB);
                double y_minB = Math.Min(off_baseB, off_topB);

                // 4. Converter estacas em distâncias ao longo da curva
                double startDist = Math.Max(0, startStation - (axis != null ? axis.StartStation : 0));
                // Stations become curve distances by subtracting the axis start station, then are
                // clamped to the range from 0 to the curve length.
                double endDist = Math.Min(LongitudinalGeometryEngine.GetCurveLength(baseCurve), endStation - (axis != null ? axis.StartStation : 0));

                // 5. O LOOP DE CADÊNCIA Seccionada Engenheirada
                double dashLen = Math.Max(config.DashLength, 0.1);
                double gapLen = Math.Max(config.Spacing, 0.1);
                
                double currentDist = startDist;
                while (currentDist < endDist)
                {
                    double segEnd = Math.Min(currentDist + dashLen, endDist);
                    double segLen = segEnd - currentDist;
                    // A final dash shorter than 0.1 is dropped. For example, with endDist 20.05
                    // and a dash starting at 20.0, segLen is 0.05 and the loop ends.
                    if (segLen < 0.1) break;

                    using (var subCurve = LongitudinalGeometryEngine.GetSubCurve(baseCurve, currentDist, segEnd))
                    {
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, ms, subCurve, y_maxA, y_minA, generatedObjects, DefaultColorIndex);
                        _lastCalculatedArea += LongitudinalGeometryEngine.GenerateStitchedHatch(tr, ms, subCurve, y_maxB, y_minB, generatedObjects, DefaultColorIndex);
                    }
                    
                    // Avança o stepping
                    currentDist += dashLen + gapLen;
                }

                baseCurve.Dispose();
                Logger.Info($"[MFR] Desenho concluído com sucesso. {generatedObjects.Count} objetos gerados.");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the caller gets whatever objects were
                // created before the failure.
                Logger.Error($"[MFR] Erro crítico na geração", ex);
            }

            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
