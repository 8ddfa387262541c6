/*
 * Draws a marking as solid hatches: two crossed diagonal bars forming an X, plus one transverse
 * bar on each side of the X at a set gap. Draw first resolves a center point and a travel
 * direction, either from two picked points or from a station on a Civil 3D alignment. It then
 * builds every piece through one local helper that hatches a rectangle and keeps only the hatch.
 * The paint area is computed from the dimensions during Draw and cached in a field, so
 * CalculateArea is meaningful only after Draw has run on the same instance.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Infrastructure;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;

namespace RoadMarking.Strategies
{
    public class McfMarking : IMarkingStrategy
    {
        // Para a matemática de área, armazenamos o valor calculado durante o desenho
        private double _lastCalculatedArea = 0.0;

        public string Category => "Símbolos e Textos";

        public string DisplayName => "MCF";
        
        public string Description => "Marcação de Cruzamento Rodoferroviário (Conjunto Completo).";

        public string WidthLabel => "Espessura dos Traços (m):";
        public string DashLengthLabel => "Comprimento do X (m):";
        public string SpacingLabel => "Largura da Faixa (m):";
        public string LineSpacingLabel => "Distância X até Linhas (m):";

        public double DefaultWidth => 0.40;         // Traços firmes de ~40cm
        public double DefaultDashLength => 6.0;     // Comprimento do Xis (6m)
        public double DefaultSpacing => 3.0;        // Largura da faixa transversal
        public double DefaultLineSpacing => 4.50;   // Gap de 4.50m entre o X e as linhas transversais
        public int DefaultColorIndex => 7;          // Branco

        public string HelpTitle => "MCF: Cruzamento Rodoferroviário";
        public string HelpDescription => "Conjunto completo pintado na via: Linha Transversal + Espaço + 'X' + Espaço + Linha Transversal.";
        public string HelpHint => "Mapeamento:\n• A área BIM calcula a tinta exata gasta nas linhas transversais mais o 'X', descontando o centro cruzado.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0.0; // Reset

            // All pieces are appended to the current space of the working database, opened for
            // write inside the caller's transaction.
            var btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // The minimums keep the geometry non-degenerate: thickness at least 0.1, X length and
            // lane width at least 1, and a gap that is never negative.
            double w = Math.Max(config.Width, 0.1);            // Espessura dos traços
            double l = Math.Max(config.DashLength, 1.0);       // Comprimento do X
            double s = Math.Max(config.Spacing, 1.0);          // Largura da faixa
            double ls = Math.Max(config.LineSpacing, 0.0);     // Gap entre X e linhas transversais

            try
            {
                Logger.Info($"[MCF] Gerando Conjunto Ferroviário. X={l}m, Gap={ls}m.");

                Point3d centerPoint;
                Vector2d flowDir, perpDir;

                // In two-point mode the X is centered on the midpoint of the picked segment and
                // aligned with it; a pick with both points at the origin, or one shorter than 0.1,
                // returns an empty collection.
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    if ((config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)) return generatedObjects;
                    
                    Vector2d lineVector = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    if (lineVector.Length < 0.1) return generatedObjects;

                    flowDir = lineVector.GetNormal();
                    // perpDir is flowDir rotated 90° counterclockwise; it carries the lane width s
                    // across the X.
                    perpDir = new Vector2d(-flowDir.Y, flowDir.X);
                    centerPoint = new Point3d((config.Point1.X + config.Point2.X) / 2.0, (config.Point1.Y + config.Point2.Y) / 2.0, 0);
                    
                    // No modo de 2 pontos o comprimento do X segue a distância entre os pontos
                    l = lineVector.Length;
                }
                else
                {
                    // In alignment mode the direction is the chord between the points at stations
                    // sta − l/2 and sta + l/2 on the lateral offset, so on a curve it is the
                    // average heading over the X; the center is the point at sta itself.
                    var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedObjects;

                    double sta = config.StartStation;

                    // X: Estende-se simetricamente de [-l/2, +l/2] em torno da estaca
                    double x1_inner = sta - (l / 2.0);
                    double x1_outer = sta + (l / 2.0);

                    double latOffset = config.LateralOffset;

                    double pX1 = 0, pY1 = 0, pX2 = 0, pY2 = 0, pX3 = 0, pY3 = 0;
                    alignment.PointLocation(x1_inner, latOffset, ref pX1, ref pY1);
                    alignment.PointLocation(x1_outer, latOffset, ref pX2, ref pY2);
                    alignment.PointLocation(sta, latOffset, ref pX3, ref pY3);

                    flowDir = new Vector2d(pX2 - pX1, pY2 - pY1).GetNormal();
                    perpDir = new Vector2d(-flowDir.Y, flowDir.X);
                    centerPoint = new Point3d(pX3, pY3, 0);
                }

                // Only the flow direction is negated; perpDir keeps its earlier value, and
                // everything built below uses the negated direction.
                if (config.InvertSides) { flowDir = flowDir.Negate(); }

                // Builds a rectangle centered on cntr, len long along dFlow and thick wide along
                // dPerp, and fills it with a solid hatch in DefaultColorIndex. The polyline is
                // appended first because the hatch loop refers to it by ObjectId, and the hatch is
                // appended before its pattern and loop are set.
                Action<Point3d, Vector2d, Vector2d, double, double> DrawRectZone = (cntr, dFlow, dPerp, len, thick) =>
                {
                    var vFlow = new Vector3d(dFlow.X, dFlow.Y, 0);
                    var vPerp = new Vector3d(dPerp.X, dPerp.Y, 0);

                    var c1 = cntr + (vFlow * (len / 2.0)) + (vPerp * (thick / 2.0));
                    var c2 = cntr - (vFlow * (len / 2.0)) + (vPerp * (thick / 2.0));
                    var c3 = cntr - (vFlow * (len / 2.0)) - (vPerp * (thick / 2.0));
                    var c4 = cntr + (vFlow * (len / 2.0)) - (vPerp * (thick / 2.0));

                    Polyline poly = new Polyline();
                    poly.AddVertexAt(0, new Point2d(c1.X, c1.Y), 0, 0, 0);
                    poly.AddVertexAt(1, new Point2d(c2.X, c2.Y), 0, 0, 0);
                    poly.AddVertexAt(2, new Point2d(c3.X, c3.Y), 0, 0, 0);
                    poly.AddVertexAt(3, new Point2d(c4.X, c4.Y), 0, 0, 0);
                    poly.Closed = true;

                    btr.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);

                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)DefaultColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection(new ObjectId[] { poly.ObjectId }));
                    hatch.EvaluateHatch(true);

                    generatedObjects.Add(hatch.ObjectId);
                    // The hatch is already evaluated from the boundary, so erasing the polyline
                    // leaves only the filled hatch, and only hatch ids are returned.
                    poly.Erase();
                };

                // ---------- Montagem do X ----------
                // Diagonal A: l no sentido do fluxo e s na lateral
                Vector2d vGo = flowDir * l + perpDir * s;
                // Each diagonal runs l along the flow and s across it, so its length is √(l² +
                // s²); at defaults √(36 + 9) ≈ 6.708 m.
                double len1 = vGo.Length;
                Vector2d dir1 = vGo.GetNormal();
                Vector2d dPerp1 = new Vector2d(-dir1.Y, dir1.X);

                // Diagonal B: l no sentido do fluxo e -s na lateral
                Vector2d vBack = flowDir * l - perpDir * s;
                double len2 = vBack.Length;
                Vector2d dir2 = vBack.GetNormal();
                Vector2d dPerp2 = new Vector2d(-dir2.Y, dir2.X);
                
                // Desenha as duas diagonais do X centradas no ponto central
                DrawRectZone(centerPoint, dir1, dPerp1, len1, w);
                DrawRectZone(centerPoint, dir2, dPerp2, len2, w);

                // ---------- Área Líquida do X (sem duplicar o cruzamento) ----------
                // Área Física Bruta Gross = len1 * w + len2 * w
                // Subtraímos a área do losango sobreposto no centro do X
                double crossAngle = Math.Abs(dir1.X * dir2.Y - dir1.Y * dir2.X);
                // crossAngle is the 2D cross product of the two unit directions, which is the sine
                // of the angle between the diagonals, and two strips of width w crossing at that
                // angle share a rhombus of area w²/sine. At defaults the directions are about
                // (0.894, 0.447) and (0.894, −0.447) in along/across terms, the sine is 0.8 and
                // the overlap is 0.16 / 0.8 = 0.2 m².
                double overlapArea = crossAngle > 0.001 ? (w * w) / crossAngle : (w * w); // Fallback para diagonais quase paralelas

                double grossArea = (len1 * w) + (len2 * w);
                // At defaults gross = 2 × 6.708 × 0.4 ≈ 5.367 m² and net ≈ 5.167 m².
                double netMarkingArea = grossArea - overlapArea;                 

                // ---------- Linhas transversais, uma de cada lado do X ----------
                double lineOffset = (l / 2.0) + ls + (w / 2.0);
                // Each bar's center sits half the X length, plus the gap, plus half the bar
                // thickness from the center, so the gap ends at the bar's near edge; at defaults 3
                // + 4.5 + 0.2 = 7.7 m.
                Vector3d vecFlow = new Vector3d(flowDir.X, flowDir.Y, 0);
                // These straight-line positions are used in two-point mode and are replaced in
                // alignment mode.
                var lineCenter1 = centerPoint + (vecFlow * lineOffset);
                var lineCenter2 = centerPoint - (vecFlow * lineOffset);

                // In alignment mode the bars are placed at stations StartStation ± lineOffset on
                // the alignment itself, so on a curve they sit on the road and face its local
                // heading; a bar whose station falls outside the alignment's range is not drawn.
                if (config.Mode == InsertionMode.ByAlignment)
                {
                    // Posiciona as linhas sobre o alinhamento para acompanhar as curvas
                    var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    double staAfter = config.StartStation + lineOffset;
                    double staBefore = config.StartStation - lineOffset;
                    double px = 0, py = 0;

                    if (staAfter <= alignment.EndingStation)
                    {
                        alignment.PointLocation(staAfter, config.LateralOffset, ref px, ref py);
                        lineCenter1 = new Point3d(px, py, 0);
                        double nx = 0, ny = 0;
                        // The tangent points toward the location 0.1 further in station, and each
                        // bar is laid w long along it and s wide across it.
                        alignment.PointLocation(staAfter + 0.1, config.LateralOffset, ref nx, ref ny);
                        Vector2d tangent = new Vector2d(nx - px, ny - py).GetNormal();
                        DrawRectZone(lineCenter1, tangent, new Vector2d(-tangent.Y, tangent.X), w, s);
                    }

                    if (staBefore >= alignment.StartingStation)
                    {
                        alignment.PointLocation(staBefore, config.LateralOffset, ref px, ref py);
                        lineCenter2 = new Point3d(px, py, 0);
                        double nx = 0, ny = 0;
                        alignment.PointLocation(staBefore + 0.1, config.LateralOffset, ref nx, ref ny);
                        Vector2d tangent = new Vector2d(nx - px, ny - py).GetNormal();
                        DrawRectZone(lineCenter2, tangent, new Vector2d(-tangent.Y, tangent.X), w, s);
                    }
                }
                else
                {
                    // In two-point mode both bars are w along the flow and s across it, so each
                    // one spans the lane width.
                    DrawRectZone(lineCenter1, flowDir, perpDir, w, s);
                    DrawRectZone(lineCenter2, flowDir, perpDir, w, s);
                }

                // Bar area comes from the dimensions, 2 × s × w, not from the drawn entities; at
                // defaults 2 × 3 × 0.4 = 2.4 m², for a total of about 7.57 m².
                double linesArea = 2.0 * (s * w);
                _lastCalculatedArea = netMarkingArea + linesArea;
                Logger.Info($"[MCF] Conjunto completo gerado. Área Total de Tinta: {_lastCalculatedArea:F2}m².");
            }
            catch (Exception ex)
            {
                // The exception is logged, and the hatches created before it are still returned
                // while the cached area stays at 0.
                Logger.Error($"[MCF] Falha ao desenhar Conjunto Ferroviário.", ex);
            }

            return generatedObjects;
        }

        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            // Ignores both arguments and returns the area cached by the most recent Draw.
            return _lastCalculatedArea;
        }
    }
}
