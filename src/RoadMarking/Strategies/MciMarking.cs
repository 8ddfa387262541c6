/*
 * Draws a band of three solid hatched strips side by side: an outer strip in ACI 7, a center strip
 * in ACI 1 and another outer strip in ACI 7. Draw works out each strip's lateral offset and width
 * and hands them to one of two shape builders. One builds a straight rectangle between two picked
 * points; the other builds a polygon that follows an alignment between two stations. Both builders
 * end in HatchShape, which adds each boundary's area to a field that CalculateArea later returns.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Infrastructure;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;

namespace RoadMarking.Strategies
{
    public class MciMarking : IMarkingStrategy
    {
        /// <summary>
        /// Summed by HatchShape across the strips of one Draw and reset at its start.
        /// </summary>
        private double _lastCalculatedArea = 0.0;

        public string Category => "Longitudinais";

        public string DisplayName => "MCI";
        
        public string Description => "Marcação de Ciclofaixa (Bordas Brancas e Miolo Vermelho).";

        public string WidthLabel => "Largura da Borda (m):";
        public string DashLengthLabel => "Não utilizado";
        public string SpacingLabel => "Não utilizado";
        public string LineSpacingLabel => "Largura Total da Ciclofaixa (m):";

        public double DefaultWidth => 0.10;          // 10cm de borda branca
        public double DefaultDashLength => 0.0;      // Ignorado
        public double DefaultSpacing => 0.0;         // Ignorado
        public double DefaultLineSpacing => 1.50;    // Largura padrão ciclofaixa = 1.50m
        public int DefaultColorIndex => 7;           // Branco (padrão)

        public string HelpTitle => "MCI: Marcação de Ciclofaixa";
        public string HelpDescription => "Pintura composta por duas linhas de bordo brancas e preenchimento vermelho, demarcando a área de circulação exclusiva de bicicletas.";
        public string HelpHint => "Mapeamento:\n• Largura da Borda: Espessura da linha branca (ex: 0.10m).\n• Largura Total: A largura completa da ciclofaixa (ex: 1.50m).\n• O preenchimento vermelho é gerado automaticamente no centro.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;

            var btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            double border = Math.Max(config.Width, 0.05);          // Espessura da borda branca
            double totalWidth = Math.Max(config.LineSpacing, 0.50); // Largura geral total da pintura
            // The three strips tile the full width exactly; at defaults, border 0.1 and total 1.5
            // give an inner width of 1.3. If the borders meet or overlap, the inner strip shrinks
            // to 0.01.
            double innerWidth = totalWidth - (2.0 * border);        // Miolo vermelho
            if (innerWidth <= 0) innerWidth = 0.01;

            // Offsets laterais (esquerda/direita do eixo central)
            double topOffset = (totalWidth / 2.0) - (border / 2.0);
            // Outer strips are centered half a border in from each edge: at defaults ±(0.75 −
            // 0.05) = ±0.70, so they cover 0.65 to 0.75 on each side and the inner strip covers
            // −0.65 to 0.65.
            double botOffset = -topOffset;
            double centerOffset = 0.0;

            // Offset baseado no LateralOffset (deslocamento total da faixa inteira em relação ao centro da via)
            double totalLateralOffset = config.LateralOffset;

            // Caso o usuário solicite inverter lados
            if (config.InvertSides) totalLateralOffset = -totalLateralOffset;

            // Inverting sides mirrors the band across the reference line by negating its lateral
            // offset; the strips are symmetric, so only their position changes.
            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Both points at the origin returns with nothing drawn.
                    if ((config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)) return generatedObjects;

                    // Desenha 3 retângulos alinhados à reta de seleção (já deslocados do centro pelo totalLateralOffset)
                    DrawRectangle(tr, btr, config.Point1, config.Point2, totalLateralOffset + topOffset, border, 7, generatedObjects);
                    // Each strip runs from Point1 to Point2, shifted sideways by its own offset.
                    DrawRectangle(tr, btr, config.Point1, config.Point2, totalLateralOffset + centerOffset, innerWidth, 1, generatedObjects);
                    DrawRectangle(tr, btr, config.Point1, config.Point2, totalLateralOffset + botOffset, border, 7, generatedObjects);
                }
                else
                {
                    var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedObjects;

                    // The requested station range is clamped to the alignment's own range, and an
                    // empty or reversed range returns nothing.
                    double staStart = Math.Max(config.StartStation, alignment.StartingStation);
                    double staEnd = Math.Min(config.EndStation, alignment.EndingStation);

                    if (staStart >= staEnd) return generatedObjects;

                    // Desenha linhas contínuas que acompanham as curvas do alinhamento
                    DrawAlignmentLine(tr, btr, alignment, staStart, staEnd, totalLateralOffset + topOffset, border, 7, generatedObjects);
                    DrawAlignmentLine(tr, btr, alignment, staStart, staEnd, totalLateralOffset + centerOffset, innerWidth, 1, generatedObjects);
                    DrawAlignmentLine(tr, btr, alignment, staStart, staEnd, totalLateralOffset + botOffset, border, 7, generatedObjects);
                }
            }
            catch (Exception) { }

            // Any exception above is discarded without logging; the hatches made before it are
            // still returned, and the area keeps the strips summed so far.
            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Returns the area summed during the latest Draw; both arguments are ignored.
            return _lastCalculatedArea;
        }

        // ---------- Helpers de Desenho ----------

        private void DrawRectangle(Transaction tr, BlockTableRecord btr, Point3d p1, Point3d p2, double offset, double width, short colorIndex, ObjectIdCollection output)
        {
            // Strips shorter than 0.01 are skipped and add neither a hatch nor area. Below, perp
            // is the unit direction rotated 90° counterclockwise, so a positive offset moves the
            // strip to the left of p1→p2.
            Vector2d dir = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
            if (dir.Length < 0.01) return;

            // Vetor perpendicular (rotação de 90°)
            Vector2d perp = new Vector2d(-dir.GetNormal().Y, dir.GetNormal().X);

            // Ponto central com offset
            Point2d c1 = new Point2d(p1.X, p1.Y) + (perp * offset);
            Point2d c2 = new Point2d(p2.X, p2.Y) + (perp * offset);

            // Corners run along one long edge from c1 to c2 and back along the other, giving a
            // rectangle width wide that does not cross itself.
            Polyline poly = new Polyline();
            poly.AddVertexAt(0, c1 + (perp * (width / 2.0)), 0, 0, 0);
            poly.AddVertexAt(1, c2 + (perp * (width / 2.0)), 0, 0, 0);
            poly.AddVertexAt(2, c2 - (perp * (width / 2.0)), 0, 0, 0);
            poly.AddVertexAt(3, c1 - (perp * (width / 2.0)), 0, 0, 0);
            poly.Closed = true;

            HatchShape(tr, btr, poly, colorIndex, output);
        }

        /// <summary>
        /// One long edge is at offset + width/2, walked forward through the sampled stations; the
        /// other is at offset − width/2, walked back, so the closed ring follows curves without
        /// crossing itself.
        /// </summary>
        private void DrawAlignmentLine(Transaction tr, BlockTableRecord btr, Alignment alignment, double staStart, double staEnd, double offset, double width, short colorIndex, ObjectIdCollection output)
        {
            Polyline poly = new Polyline();
            double step = 0.5; // Passo de 50cm para acompanhar as curvas suavemente
            int vIdx = 0;

            // Constrói Grid com Stations
            List<double> stations = new List<double>();
            // Stations are sampled every 0.5 from staStart, and staEnd is always appended, so the
            // last step may be shorter: 10 to 11.2 gives 10, 10.5, 11.0 and 11.2. With staStart
            // below staEnd, as Draw ensures, there are at least two stations and so at least four
            // vertices.
            double s = staStart;
            while (s < staEnd)
            {
                stations.Add(s);
                s += step;
            }
            stations.Add(staEnd);

            // Topside
            for (int i = 0; i < stations.Count; i++)
            {
                double x = 0, y = 0;
                alignment.PointLocation(stations[i], offset + (width / 2.0), ref x, ref y);
                poly.AddVertexAt(vIdx++, new Point2d(x, y), 0, 0, 0);
            }
            // Closeside
            for (int i = stations.Count - 1; i >= 0; i--)
            {
                double x = 0, y = 0;
                alignment.PointLocation(stations[i], offset - (width / 2.0), ref x, ref y);
                poly.AddVertexAt(vIdx++, new Point2d(x, y), 0, 0, 0);
            }
            poly.Closed = true;

            HatchShape(tr, btr, poly, colorIndex, output);
        }

        /// <summary>
        /// Shared end of both builders: the boundary is appended so the hatch can reference its
        /// ObjectId, then filled with a solid hatch in the given ACI color.
        /// </summary>
        private void HatchShape(Transaction tr, BlockTableRecord btr, Polyline boundary, short colorIndex, ObjectIdCollection output)
        {
            if (boundary.NumberOfVertices < 4) return;

            // Area is added before the boundary joins the database and measures the outline. For a
            // 100 m straight pick at defaults, the strips give 10 + 130 + 10 = 150 m².
            _lastCalculatedArea += boundary.Area;

            btr.AppendEntity(boundary);
            tr.AddNewlyCreatedDBObject(boundary, true);

            Hatch hatch = new Hatch();
            btr.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            hatch.SetDatabaseDefaults();
            hatch.Normal = Vector3d.ZAxis;
            hatch.Elevation = 0;

            hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

            ObjectIdCollection ids = new ObjectIdCollection();
            ids.Add(boundary.ObjectId);
            hatch.AppendLoop(HatchLoopTypes.Outermost, ids);
            hatch.EvaluateHatch(true);

            // Only hatch ids reach the caller's collection.
            output.Add(hatch.ObjectId);

            // Após gerar o Hatch, o polyline temporário de contorno é removido
            boundary.Erase();
        }
    }
}
