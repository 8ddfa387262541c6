/*
 * Draws an FTP-2 pedestrian crossing made of two parallel solid bars as one SOLID hatch and keeps
 * its painted area for CalculateArea. Draw builds two closed four-corner polylines, placed either
 * beside a clicked line or at two stations on a Civil 3D alignment, and appends them to the
 * current space. It then fills them with a hatch holding one loop per bar and erases the
 * polylines. The area total lives in a per-instance field set by Draw, so CalculateArea reports
 * the latest Draw on the same instance.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;

namespace RoadMarking.Strategies
{
    public class Ftp2Marking : IMarkingStrategy
    {
        private double _lastCalculatedArea = 0.0;

        public string Category => "Transversais";
        public string DisplayName => "FTP-2";
        public string Description => "Faixa de Travessia de Pedestres (Paralela).";
        public string WidthLabel => "Largura da Linha (m):";
        public string DashLengthLabel => "Largura da Rua (m):";
        public string SpacingLabel => "Vão Interno (m):";
        public string LineSpacingLabel => "Não utilizado";

        public double DefaultWidth => 0.4;
        public double DefaultDashLength => 7.0;
        public double DefaultSpacing => 3.0;
        public double DefaultLineSpacing => 0.0;
        public int DefaultColorIndex => 7;

        public string HelpTitle => "FTP-2: Faixa de Pedestres (Paralela)";
        public string HelpDescription => "Marcação transversal composta por duas linhas contínuas paralelas, delimitando a área destinada à travessia de pedestres.";
        public string HelpHint => "Mapeamento:\n• Largura: Espessura das linhas.\n• Largura da Rua: Comprimento da faixa cruzando a via (Modo Eixo).\n• Vão Interno: Distância livre entre as duas linhas.\n• Inverter Lados joga a segunda linha para trás do seu clique.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection finalCollection = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;
            ObjectIdCollection polyIds = new ObjectIdCollection();
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Floors keep the bars and the opening usable: width is at least 0.1 m, street length
            // at least 1.0 m and inner gap at least 1.0 m. A Spacing of 0.5 is therefore drawn as
            // 1.0.
            double lineWidth = Math.Max(config.Width, 0.1);
            double streetLength = Math.Max(config.DashLength, 1.0);
            double gap = Math.Max(config.Spacing, 1.0);

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Both points at the origin counts as no points picked. A span shorter than 1
                    // cm is also rejected, so GetNormal is never applied to a near-zero vector.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return finalCollection;

                    Vector2d vec = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    if (vec.Length < 0.01) return finalCollection;

                    Vector2d uTravessia = vec.GetNormal();
                    // Bars stack to the left of the Point1→Point2 direction (its counterclockwise
                    // normal), or to the right when InvertSides is set. The clicked segment is the
                    // near edge of the first bar, and the clicks alone set the bar length, so the
                    // street length setting is not used in this mode.
                    Vector2d uFluxo = new Vector2d(-uTravessia.Y, uTravessia.X);
                    if (config.InvertSides) uFluxo = uFluxo.Negate();

                    Point2d p1 = new Point2d(config.Point1.X, config.Point1.Y);
                    Point2d p2 = new Point2d(config.Point2.X, config.Point2.Y);

                    Polyline line1 = new Polyline();
                    line1.AddVertexAt(0, p1, 0, 0, 0);
                    line1.AddVertexAt(1, p2, 0, 0, 0);
                    line1.AddVertexAt(2, p2 + (uFluxo * lineWidth), 0, 0, 0);
                    line1.AddVertexAt(3, p1 + (uFluxo * lineWidth), 0, 0, 0);
                    line1.Closed = true;

                    // The second bar starts one bar width plus the gap from the clicked line: with
                    // width 0.4 and gap 3.0, bar one covers 0 to 0.4 and bar two covers 3.4 to
                    // 3.8.
                    double offset2 = lineWidth + gap;

                    Polyline line2 = new Polyline();
                    line2.AddVertexAt(0, p1 + (uFluxo * offset2), 0, 0, 0);
                    line2.AddVertexAt(1, p2 + (uFluxo * offset2), 0, 0, 0);
                    line2.AddVertexAt(2, p2 + (uFluxo * (offset2 + lineWidth)), 0, 0, 0);
                    line2.AddVertexAt(3, p1 + (uFluxo * (offset2 + lineWidth)), 0, 0, 0);
                    line2.Closed = true;

                    _lastCalculatedArea += line1.Area + line2.Area;

                    btr.AppendEntity(line1);
                    tr.AddNewlyCreatedDBObject(line1, true);
                    btr.AppendEntity(line2);
                    tr.AddNewlyCreatedDBObject(line2, true);

                    polyIds.Add(line1.ObjectId);
                    polyIds.Add(line2.ObjectId);
                }
                else
                {
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return finalCollection;

                    // Along the alignment the bars lie across the road. Their thickness runs along
                    // stations, and their length runs along offsets, from LateralOffset out to
                    // LateralOffset ± street length.
                    double startStation = config.StartStation + config.InitialOffset;
                    // endStation is where the second bar begins, and InvertSides puts it behind
                    // startStation instead of ahead. Example: start 100, width 0.4 and gap 3.0
                    // give bar one 100 to 100.4 and bar two 103.4 to 103.8.
                    double endStation = startStation + lineWidth + gap;

                    if (config.InvertSides) endStation = startStation - lineWidth - gap;

                    double min = Math.Min(startStation, endStation);
                    double max = Math.Max(startStation, endStation);

                    // Instead of clamping, a startStation or endStation outside the alignment ends
                    // the call with an empty result.
                    if (min < alignment.StartingStation || max > alignment.EndingStation)
                        return finalCollection;

                    double offset1 = config.LateralOffset;
                    double offset2 = config.LateralOffset + (config.InvertSides ? -streetLength : streetLength);

                    Polyline line1 = new Polyline();
                    double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;

                    // segEnd and startStation2 are the far station edges of the two bars. Both
                    // step by the bar width in the same direction as endStation, so the two bars
                    // face the same way.
                    double segEnd = config.InvertSides ? startStation - lineWidth : startStation + lineWidth;

                    // Corners go near offset, far offset, then back at the other station, which
                    // gives each bar a non-crossing four-corner ring.
                    alignment.PointLocation(startStation, offset1, ref x1, ref y1); line1.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                    alignment.PointLocation(startStation, offset2, ref x2, ref y2); line1.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                    alignment.PointLocation(segEnd, offset2, ref x3, ref y3); line1.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                    alignment.PointLocation(segEnd, offset1, ref x4, ref y4); line1.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                    line1.Closed = true;

                    Polyline line2 = new Polyline();
                    double startStation2 = config.InvertSides ? endStation - lineWidth : endStation + lineWidth;

                    alignment.PointLocation(endStation, offset1, ref x1, ref y1); line2.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);
                    alignment.PointLocation(endStation, offset2, ref x2, ref y2); line2.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);
                    alignment.PointLocation(startStation2, offset2, ref x3, ref y3); line2.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);
                    alignment.PointLocation(startStation2, offset1, ref x4, ref y4); line2.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);
                    line2.Closed = true;

                    _lastCalculatedArea += line1.Area + line2.Area;

                    btr.AppendEntity(line1);
                    tr.AddNewlyCreatedDBObject(line1, true);
                    btr.AppendEntity(line2);
                    tr.AddNewlyCreatedDBObject(line2, true);

                    polyIds.Add(line1.ObjectId);
                    polyIds.Add(line2.ObjectId);
                }

                if (polyIds.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    // The hatch is pinned to elevation 0 with a +Z normal and always uses the
                    // predefined SOLID pattern, whatever pattern the config holds.
                    hatch.Elevation = 0.0;
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)this.DefaultColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    // Each bar is its own loop. The hatch is evaluated before the polylines are
                    // erased, and only the hatch id is returned.
                    foreach (ObjectId id in polyIds) hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });

                    hatch.EvaluateHatch(true);
                    finalCollection.Add(hatch.ObjectId);

                    foreach (ObjectId id in polyIds) { tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                }
            }
            catch (Exception)
            {
                // On failure the area is reset to 0, so CalculateArea does not report a partial
                // total, and the exception is rethrown.
                _lastCalculatedArea = 0.0;
                throw;
            }

            return finalCollection;
        }

        /// <summary>
        /// Both arguments are ignored; the value comes from the last Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) => _lastCalculatedArea;
    }
}
