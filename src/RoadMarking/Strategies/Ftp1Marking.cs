/*
 * Draws an FTP-1 zebra pedestrian crossing as one hatch and keeps its painted area. Draw builds a
 * closed four-corner polyline for each stripe, laid out either from two clicked points or along a
 * Civil 3D alignment, and appends each to the current space. It then makes one hatch with a loop
 * per stripe and erases the polylines. Stripe areas are summed into a per-instance field during
 * Draw, and CalculateArea returns that field, so it reflects the latest Draw on the same instance.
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
    public class Ftp1Marking : IMarkingStrategy
    {
        private double _lastCalculatedArea = 0.0;

        public string Category => "Transversais";
        public string DisplayName => "FTP-1";
        public string Description => "Faixa de Travessia de Pedestres (Zebrada).";
        public string WidthLabel => "Largura da Listra - l (m):";
        public string DashLengthLabel => "Compr. da Listra - t (m):";
        public string SpacingLabel => "Vão entre Listras - e (m):";
        public string LineSpacingLabel => "Largura da Rua - d (m):";

        public double DefaultWidth => 0.4;
        public double DefaultDashLength => 4.0;
        public double DefaultSpacing => 0.4;
        public double DefaultLineSpacing => 7.0;
        public int DefaultColorIndex => 7;

        public string HelpTitle => "FTP-1: Faixa de Pedestres (Zebrada)";
        public string HelpDescription => "Pintura zebrada branca paralela ao fluxo de veículos, utilizada para a travessia segura de pedestres.";
        public string HelpHint => "Mapeamento:\n• Largura (l): Largura da listra\n• Traço (t): Comprimento da listra (paralelo ao fluxo)\n• Espaço (e): Vão entre as listras\n• 2 Pontos: Os cliques definem o caminho transversal da travessia.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection finalCollection = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;

            ObjectIdCollection polyIds = new ObjectIdCollection();
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Floors keep stripes from being degenerate and make the two-point loop advance at
            // least 0.2 m per pass: a width of 0 becomes 0.1 m, a length of 0 becomes 0.5 m and a
            // gap of 0 becomes 0.1 m.
            double stripeWidth = Math.Max(config.Width, 0.1);
            double stripeLength = Math.Max(config.DashLength, 0.5);
            double gapBetweenStripes = Math.Max(config.Spacing, 0.1);

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Both points at the origin counts as no points picked, and nothing is drawn.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) return finalCollection;

                    Vector2d vecTravessia = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    double streetWidth = vecTravessia.Length;
                    Vector2d uTravessia = vecTravessia.GetNormal();

                    // uFluxo is uTravessia turned 90° counterclockwise, so stripes extend to the
                    // left of the Point1→Point2 direction; InvertSides sends them to the right.
                    Vector2d uFluxo = new Vector2d(-uTravessia.Y, uTravessia.X);
                    if (config.InvertSides) uFluxo = uFluxo.Negate();

                    double currentOffset = 0.0;
                    Point2d startPt = new Point2d(config.Point1.X, config.Point1.Y);

                    Logger.Info($"Gerando FTP-1 Livre. Extensão: {streetWidth:F2}m.");

                    // A stripe is drawn only if it fits inside the clicked span, with 1 cm of
                    // slack for rounding in the running offset. With the defaults and a 7.0 m
                    // span, offsets 0, 0.8, …, 6.4 pass (6.4 + 0.4 = 6.8) and 7.2 fails, giving 9
                    // stripes.
                    while (currentOffset + stripeWidth <= streetWidth + 0.01)
                    {
                        Polyline pl = new Polyline();
                        Point2d pStart = startPt + (uTravessia * currentOffset);
                        Point2d pEnd = pStart + (uFluxo * stripeLength);

                        Point2d p1 = pStart;
                        Point2d p2 = pEnd;
                        Point2d p3 = p2 + (uTravessia * stripeWidth);
                        Point2d p4 = p1 + (uTravessia * stripeWidth);

                        pl.AddVertexAt(0, p1, 0, 0, 0);
                        pl.AddVertexAt(1, p2, 0, 0, 0);
                        pl.AddVertexAt(2, p3, 0, 0, 0);
                        pl.AddVertexAt(3, p4, 0, 0, 0);
                        pl.Closed = true;

                        _lastCalculatedArea += pl.Area;

                        btr.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        polyIds.Add(pl.ObjectId);

                        currentOffset += stripeWidth + gapBetweenStripes;
                    }
                }
                else
                {
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return finalCollection;

                    // The start station is clamped into the alignment's station range rather than
                    // rejected.
                    double currentStation = config.StartStation + config.InitialOffset;
                    if (currentStation < alignment.StartingStation) currentStation = alignment.StartingStation;
                    if (currentStation > alignment.EndingStation) currentStation = alignment.EndingStation;

                    // d is the total width to cover and has a 1.0 m floor. Every stripe spans the
                    // same stations, from currentStation to at most stripeLength further on, cut
                    // short at the alignment's end.
                    double streetWidth = Math.Max(config.LineSpacing, 1.0);
                    double stationEnd = Math.Min(currentStation + stripeLength, alignment.EndingStation);

                    int dirMult = config.InvertSides ? -1 : 1;
                    double currentOffset = config.LateralOffset;
                    double currentUsedWidth = 0.0;

                    // A new stripe starts whenever the width used so far is below d, so the last
                    // one can run past d. With l = e = 0.4 and d = 7.3, the used width reaches 7.2
                    // < 7.3, and a tenth stripe covers 7.2 to 7.6.
                    while (currentUsedWidth < streetWidth)
                    {
                        Polyline pl = new Polyline();
                        double x1 = 0, y1 = 0, x2 = 0, y2 = 0, x3 = 0, y3 = 0, x4 = 0, y4 = 0;

                        double nextOffset = currentOffset + (dirMult * stripeWidth);

                        // Corners are taken in the order start/near, end/near, end/far, start/far,
                        // which gives a non-crossing ring. Its edges are straight, so on a curve
                        // they are chords of the alignment.
                        alignment.PointLocation(currentStation, currentOffset, ref x1, ref y1);
                        pl.AddVertexAt(0, new Point2d(x1, y1), 0, 0, 0);

                        alignment.PointLocation(stationEnd, currentOffset, ref x2, ref y2);
                        pl.AddVertexAt(1, new Point2d(x2, y2), 0, 0, 0);

                        alignment.PointLocation(stationEnd, nextOffset, ref x3, ref y3);
                        pl.AddVertexAt(2, new Point2d(x3, y3), 0, 0, 0);

                        alignment.PointLocation(currentStation, nextOffset, ref x4, ref y4);
                        pl.AddVertexAt(3, new Point2d(x4, y4), 0, 0, 0);

                        pl.Closed = true;

                        _lastCalculatedArea += pl.Area;

                        btr.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        polyIds.Add(pl.ObjectId);

                        currentOffset = nextOffset + (dirMult * gapBetweenStripes);
                        currentUsedWidth += stripeWidth + gapBetweenStripes;
                    }
                }

                if (polyIds.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)this.DefaultColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                    // Each stripe becomes its own loop of the single hatch. The hatch is evaluated
                    // before the stripe polylines are erased, and only the hatch id is returned.
                    foreach (ObjectId id in polyIds) hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });

                    hatch.EvaluateHatch(true);
                    finalCollection.Add(hatch.ObjectId);

                    foreach (ObjectId id in polyIds) { tr.GetObject(id, OpenMode.ForWrite).Erase(); }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown so the caller's transaction sees the failure.
                Logger.Error("ERRO NA FTP-1", ex);
                throw;
            }

            return finalCollection;
        }

        /// <summary>
        /// Ignores both arguments and returns the total from the last Draw on this instance; it is
        /// 0 before any Draw.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects) => _lastCalculatedArea;
    }
}
