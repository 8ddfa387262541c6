/*
 * Draws one continuous stripe of width Width, centred on LateralOffset, along an alignment. Draw
 * clamps the range and builds a closed outline inline with a local duplicate-skipping helper. It
 * then appends the outline and a hatch that uses it as its loop, and returns the ObjectIds of
 * both. The outline stays in the drawing, and no state is stored. CalculateArea reopens the
 * returned ids in the given transaction and sums the closed polylines. Geometry errors and hatch
 * errors are caught and logged separately, then rethrown.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies
{
    public class LfoMarking : IMarkingStrategy
    {
        public string Category => "Longitudinais";
        public string DisplayName => "LFO-1";
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        public string Description => "Linha amarela contínua. Separa movimentos veiculares de sentidos opostos.";
        public int DefaultColorIndex => 2; // Amarelo

        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        /// <summary>
        /// Draw never reads LineSpacing, DashLength or Spacing; only Width, LateralOffset, the
        /// stations, color and pattern shape the result.
        /// </summary>
        public double DefaultLineSpacing => 0.0;

        public string HelpTitle => "LFO-1: Divisão de Fluxos Opostos (Contínua)";
        public string HelpDescription => "Linha amarela simples e contínua. Separa movimentos veiculares de sentidos opostos e indica que a ultrapassagem e os deslocamentos laterais são proibidos para ambos os sentidos.";
        public string HelpHint => "Largura recomendada (l): 0,10m a 0,15m. Utilizada em trechos com restrição de visibilidade ou onde a segurança exige a proibição de ultrapassagem.";

        

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedEntities = new ObjectIdCollection();

            Logger.Info("Lendo Alinhamento...");
            Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                // No exception object is passed, and an empty collection is returned so nothing is
                // drawn.
                Logger.Error("Alinhamento retornou nulo.", null);
                return generatedEntities;
            }

            Logger.Info("Abrindo BlockTableRecord para escrita...");
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(alignment.Database.CurrentSpaceId, OpenMode.ForWrite);

            // Example: Width 0.15 and LateralOffset 0 give an outer edge at +0.075 and an inner
            // edge at -0.075.
            double halfWidth = config.Width / 2.0;
            double outerOffset = config.LateralOffset + halfWidth;
            double innerOffset = config.LateralOffset - halfWidth;

            double startStation = Math.Max(config.StartStation, alignment.StartingStation);
            double endStation = Math.Min(config.EndStation, alignment.EndingStation);

            startStation += config.InitialOffset;
            // Stations within 0.001 of either alignment end are moved 0.001 inward.
            if (Math.Abs(startStation - alignment.StartingStation) < 0.001) startStation += 0.001;
            if (Math.Abs(endStation - alignment.EndingStation) < 0.001) endStation -= 0.001;

            // An empty or inverted range after clamping and InitialOffset returns without creating
            // anything.
            if (startStation >= endStation) return generatedEntities;

            double step = 1.0;
            Polyline boundary = new Polyline();
            int vertexIndex = 0;
            // This value is never compared, because isFirstPoint bypasses the distance test for
            // the first vertex.
            Point2d lastAddedPoint = new Point2d(0, 0);
            bool isFirstPoint = true;

            // Função local para adicionar vértices de forma segura
            void SafeAddVertex(double x, double y)
            {
                Point2d currentPoint = new Point2d(x, y);
                // Consecutive points closer than 0.0001 are dropped, which avoids zero-length
                // segments where explicit end points repeat loop samples.
                if (isFirstPoint || currentPoint.GetDistanceTo(lastAddedPoint) > 0.0001)
                {
                    boundary.AddVertexAt(vertexIndex++, currentPoint, 0, 0, 0);
                    lastAddedPoint = currentPoint;
                    isFirstPoint = false;
                }
            }

            try
            {
                Logger.Info($"Gerando contorno. Estaca Inicial: {startStation}, Estaca Final: {endStation}");

                // 1. Ida: Eixo da Estaca Inicial até a Final (Limite Externo / Borda da Pista)
                for (double sta = startStation; sta < endStation; sta += step)
                {
                    double x = 0.0, y = 0.0;
                    // The outbound loop excludes endStation, so the end is added exactly once,
                    // just below.
                    alignment.PointLocation(sta, outerOffset, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                // 2. Último ponto externo na Estaca Final
                double endX = 0.0, endY = 0.0;
                alignment.PointLocation(endStation, outerOffset, ref endX, ref endY);
                SafeAddVertex(endX, endY);

                // 3. Fronteira conectando a borda externa à borda marginal (Limite Interno)
                double backEndX = 0.0, backEndY = 0.0;
                // The outer and inner points at endStation form the end cap of the outline.
                alignment.PointLocation(endStation, innerOffset, ref backEndX, ref backEndY);
                SafeAddVertex(backEndX, backEndY);

                // 4. Volta: Eixo da Estaca Final até a Inicial (Limite Interno / Borda Marginal)
                for (double sta = endStation - step; sta > startStation; sta -= step)
                {
                    double x = 0.0, y = 0.0;
                    // The return path starts one step below endStation and stops above
                    // startStation. With start 0.001 and end 3.5, the outer points are 0.001,
                    // 1.001, 2.001, 3.001, 3.5. The inner points are 3.5, 2.5, 1.5, 0.5, 0.001.
                    alignment.PointLocation(sta, innerOffset, ref x, ref y);
                    SafeAddVertex(x, y);
                }

                // 5. Ponto final fecha o início na Estaca Inicial (Limite Interno)
                double frontStartX = 0.0, frontStartY = 0.0;
                alignment.PointLocation(startStation, innerOffset, ref frontStartX, ref frontStartY);
                SafeAddVertex(frontStartX, frontStartY);

                // Closing joins the inner start point back to the outer start point, forming the
                // start cap.
                boundary.Closed = true;

                Logger.Info($"Contorno gerado com sucesso. Total de vértices: {boundary.NumberOfVertices}");
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao calcular geometria do alinhamento", ex);
                throw;
            }

            // A separate try block lets the logged message tell whether the geometry step or the
            // hatch step failed.
            try
            {
                // Adiciona o contorno fisicamente ao banco de dados do AutoCAD
                Logger.Info("Adicionando contorno (Polyline) ao ModelSpace...");
                btr.AppendEntity(boundary);
                tr.AddNewlyCreatedDBObject(boundary, true);
                // The outline id is added first, so a successful call returns the outline followed
                // by the hatch.
                generatedEntities.Add(boundary.ObjectId); // Adiciona à coleção de retorno

                Logger.Info("Instanciando objeto Hatch...");
                Hatch hatch = new Hatch();
                btr.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);

                hatch.SetDatabaseDefaults();
                hatch.Normal = Vector3d.ZAxis;
                hatch.Elevation = 0.0;

                // Usa a cor exata selecionada na Janela de Configurações
                hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)config.ColorIndex);

                hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                Logger.Info("Associando contorno à hachura (AppendLoop)...");
                ObjectIdCollection loopCollection = new ObjectIdCollection { boundary.ObjectId };
                // The hatch is bound to the database-resident outline through its ObjectId, which
                // is why the outline is appended first.
                hatch.AppendLoop(HatchLoopTypes.Default, loopCollection);

                Logger.Info("Avaliando hachura (EvaluateHatch)...");
                hatch.EvaluateHatch(true);

                // The outline is not erased, so both ids stay valid for CalculateArea.
                generatedEntities.Add(hatch.ObjectId);
                Logger.Info("Hachura concluída com sucesso.");
            }
            catch (Exception ex)
            {
                Logger.Error("Erro na criação ou avaliação da Hachura (Hatch)", ex);
                throw;
            }

            return generatedEntities;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Sums the areas of all closed polylines among the given ids. The hatch id does not
            // cast to Polyline and is skipped, so with Draw's output only the kept outline counts.
            double total = 0.0;
            foreach (ObjectId id in generatedObjects)
            {
                Polyline poly = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (poly != null && poly.Closed)
                {
                    total += poly.Area; // Calcula a área exata do contorno gerado
                }
            }
            return total;
        }
    }
}
