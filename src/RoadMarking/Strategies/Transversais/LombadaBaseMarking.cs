/*
 * Draws a speed-hump marking between two picked points: a rectangle along the picked edge,
 * extended by the configured width to one side, optionally filled with a background hatch, covered
 * by yellow bands at 45° and optionally flanked by retention stripes. Draw cuts each band out of
 * the rectangle with two half-plane clips in ClipPoly, turns each resulting polygon into a closed
 * polyline and hatches them through CreateHatch. Areas and counts from the last Draw call are kept
 * on the instance, so CalculateArea and the public area and count lists reflect only the most
 * recent drawing and must be read after Draw. The two concrete types differ only in names and
 * default width.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Transversais
{
    /// <summary>
    /// Subclasses supply only the naming and the default width; all geometry is built here.
    /// </summary>
    public abstract class LombadaBaseMarking : IMarkingStrategy
    {
        public abstract string Name { get; }
        public abstract string DisplayName { get; }
        public abstract double DefaultWidth { get; } // Extensão X (ao longo da via)
        public string Description => "Ondulação transversal demarcada com faixas oblíquas amarelas a 45°.";
        public abstract string HelpTitle { get; }
        public string Category => "Transversais";
        
        // UI Properties - SIMPLIFIED LABELS
        public string WidthLabel => "Largura Lombada (m):";
        public string DashLengthLabel => "Faixa Amarela (m):";
        public string SpacingLabel => "Espaçamento (m):";
        public string LineSpacingLabel => "";
        
        // Default Values
        public double DefaultDashLength => 0.25;
        public double DefaultSpacing => 0.50;
        public double DefaultLineSpacing => 0.0;
        public int DefaultColorIndex => 2; // Amarela
        public string DefaultColorName => "Amarela";
        public string DefaultMaterial => "Tinta Acrílica";

        
        // Help Content
        public string HelpDescription => "Ondulação transversal demarcada com faixas oblíquas amarelas a 45°.";
        public string HelpHint => "Mapeamento:\n• Largura: Extensão da lombada no sentido da via.\n• Faixa Amarela: Espessura de cada faixa (0.25m).\n• Espaçamento: Vão entre faixas (0.50m).";

        /// <summary>
        /// Background and stripe areas summed during the last Draw; CalculateArea adds them, while
        /// retention stripe areas are kept separately in LastLreAreas.
        /// </summary>
        private double _lastBgArea = 0;
        private double _lastStripesArea = 0;
        public double LastLombadaArea { get; private set; } = 0;
        /// <summary>
        /// One entry per retention stripe drawn: 1 for the outline polyline, or 2 when its hatch
        /// was also created; entries line up by index with LastLreAreas.
        /// </summary>
        public List<int> LreObjectCounts { get; private set; } = new List<int>();
        public List<double> LastLreAreas { get; private set; } = new List<double>();

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var result = new ObjectIdCollection();

            // All outputs are reset first, so an early return leaves zero areas and empty lists
            // rather than the values of a previous call.
            _lastBgArea = 0;
            _lastStripesArea = 0;
            LreObjectCounts.Clear();
            LastLreAreas.Clear();
            LastLombadaArea = 0;

            // Only two-point insertion is handled; any other mode yields an empty collection.
            if (config.Mode != InsertionMode.ByTwoPoints) return result;

            Point3d pStart3d = config.Point1;
            Point3d pEnd3d = config.Point2;
            
            // X runs from Point1 to Point2 (across the road)
            Vector3d xAxis3d = (pEnd3d - pStart3d).GetNormal();
            // Work is done in plan, so if the points differ only in Z the planar axis is zero and
            // nothing is drawn.
            Vector2d xAxis = new Vector2d(xAxis3d.X, xAxis3d.Y);
            if (xAxis.Length == 0) return result;

            double distFull = pStart3d.DistanceTo(pEnd3d);
            double offset = config.BoundaryOffset;
            // BoundaryOffset is trimmed from both ends, so the picked distance must exceed twice
            // that; e.g. 7.0 m with a 0.5 m offset leaves a 6.0 m edge running from 0.5 to 6.5
            // along the axis.
            if (distFull <= offset * 2.0) return result;

            // Reduced points (after End Offset)
            Point2d pStart = new Point2d(pStart3d.X, pStart3d.Y) + xAxis * offset;
            Point2d pEnd = new Point2d(pStart3d.X, pStart3d.Y) + xAxis * (distFull - offset);
            
            // Flow direction for Initial Offset and Width
            Vector2d flowDir = new Vector2d(-xAxis.Y, xAxis.X);
            if (config.InvertSides) flowDir = -flowDir;

            double width = config.Width; // Extension along flow
            double faixa = config.DashLength; // Yellow mark width
            double spacing = config.Spacing; // Gap width
            double step = faixa + spacing;

            // Zero or negative sizes would give empty shapes, and a non-positive step would stop
            // the stripe loop from advancing.
            if (width <= 0.01 || faixa <= 0.01 || step <= 0.01) return result;

            // 0. Apply Initial Offset & Drawing Position
            Vector2d offsetVec = flowDir * config.InitialOffset;
            
            if (config.DrawInMiddle)
            {
                // With DrawInMiddle the rectangle is pulled back by half its width, so the offset
                // line runs through its centre instead of along its edge.
                offsetVec -= flowDir * (width / 2.0);
            }
            
            pStart += offsetVec;
            pEnd += offsetVec;

            // 1. Background Rectangle
            Point2d p1 = pStart;
            Point2d p2 = pEnd;
            Point2d p3 = pEnd + flowDir * width;
            Point2d p4 = pStart + flowDir * width;
            
            // Corner order p1→p2→p3→p4 walks the rectangle without crossing itself; the outline,
            // the background hatch and every stripe clip use this polygon.
            List<Point2d> bg = new List<Point2d> { p1, p2, p3, p4 };

            if (config.PaintBackground)
            {
                var pBg = CreatePolyline(bg, config.BackgroundColorIndex);
                btr.AppendEntity(pBg);
                tr.AddNewlyCreatedDBObject(pBg, true);
                
                // A failed background hatch returns ObjectId.Null and only the outline is
                // recorded.
                var hBgId = CreateHatch(tr, btr, new ObjectIdCollection { pBg.ObjectId }, config.BackgroundColorIndex);
                if (hBgId != ObjectId.Null) result.Add(hBgId);
                result.Add(pBg.ObjectId);
                _lastBgArea += GetArea(bg);
            }

            // 2. Oblique Stripes (Zebraing)
            // Stripes at 45 degrees to the X axis; the side decides the slant.
            Vector2d d = config.InvertSides ? xAxis.RotateBy(Math.PI / 4) : xAxis.RotateBy(-Math.PI / 4);
            // Each stripe is a band of constant projection onto this normal; projecting the four
            // corners gives the range the rectangle spans, so the loop below covers it from one
            // extreme corner to the opposite one.
            Vector2d normalVec = d.RotateBy(Math.PI / 2);

            double[] dots = {
                p1.GetAsVector().DotProduct(normalVec),
                p2.GetAsVector().DotProduct(normalVec),
                p3.GetAsVector().DotProduct(normalVec),
                p4.GetAsVector().DotProduct(normalVec)
            };
            double minDot = Math.Min(Math.Min(dots[0], dots[1]), Math.Min(dots[2], dots[3]));
            double maxDot = Math.Max(Math.Max(dots[0], dots[1]), Math.Max(dots[2], dots[3]));

            var stripeIds = new ObjectIdCollection();
            // Each band is centred on dot and faixa wide, so starting at minDot + faixa/2 puts the
            // first band's edge on the extreme corner; with faixa 0.25 and spacing 0.50 the bands
            // span [min, min+0.25], [min+0.75, min+1.00] and so on while the centre stays below
            // maxDot.
            double stripeStart = minDot + (faixa / 2);
            for (double dot = stripeStart; dot < maxDot; dot += step)
            {
                Point2d pts1 = Point2d.Origin + normalVec * (dot + faixa / 2);
                Vector2d dir1 = -normalVec;
                Point2d pts3 = Point2d.Origin + normalVec * (dot - faixa / 2);
                Vector2d dir3 = normalVec;

                // The first cut keeps projections up to dot + faixa/2, the second keeps those from
                // dot − faixa/2, leaving only the rectangle's share of the band.
                var clipped = ClipPoly(bg, pts1, dir1);
                clipped = ClipPoly(clipped, pts3, dir3);

                // Bands that barely touch a corner collapse to fewer than three points and are
                // skipped.
                if (clipped.Count >= 3)
                {
                    var poly = CreatePolyline(clipped, config.ColorIndex);
                    btr.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                    stripeIds.Add(poly.ObjectId);
                    result.Add(poly.ObjectId);
                    _lastStripesArea += GetArea(clipped);
                }
            }

            if (stripeIds.Count > 0)
            {
                // All stripes share one hatch, with one loop per stripe polyline.
                var hId = CreateHatch(tr, btr, stripeIds, config.ColorIndex);
                if (hId != ObjectId.Null) result.Add(hId);
            }

            // 3. LRE (Retenção)
            if (config.HasRetention)
            {
                double rDist = config.RetentionDistance;
                double rWidth = config.RetentionWidth;
                bool oneWay = config.RetentionOneWay;
                bool both = config.RetentionBoth;
                bool invFlow = config.RetentionInvertFlow;

                // isBefore places the stripe behind the picked edge, rDist clear of it and rWidth
                // deep against the flow direction; otherwise it lies beyond the far edge, starting
                // at width + rDist from the picked edge.
                Action<Point2d, Point2d, bool> drawLreStripe = (Point2d startLre, Point2d endLre, bool isBefore) => 
                {
                    Polyline lrePl = new Polyline();
                    lrePl.ColorIndex = config.RetentionColorIndex;
                    
                    Point2d lp1, lp2, lp3, lp4;
                    if (isBefore)
                    {
                        lp1 = startLre - flowDir * rDist;
                        lp2 = endLre - flowDir * rDist;
                        lp3 = lp2 - flowDir * rWidth;
                        lp4 = lp1 - flowDir * rWidth;
                    }
                    else
                    {
                        lp1 = startLre + flowDir * (width + rDist);
                        lp2 = endLre + flowDir * (width + rDist);
                        lp3 = lp2 + flowDir * rWidth;
                        lp4 = lp1 + flowDir * rWidth;
                    }
                    
                    lrePl.AddVertexAt(0, lp1, 0, 0, 0);
                    lrePl.AddVertexAt(1, lp2, 0, 0, 0);
                    lrePl.AddVertexAt(2, lp3, 0, 0, 0);
                    lrePl.AddVertexAt(3, lp4, 0, 0, 0);
                    lrePl.Closed = true;
                    
                    btr.AppendEntity(lrePl);
                    tr.AddNewlyCreatedDBObject(lrePl, true);
                    result.Add(lrePl.ObjectId);
                    
                    int objsCount = 1;

                    var lrbId = CreateHatch(tr, btr, new ObjectIdCollection { lrePl.ObjectId }, config.RetentionColorIndex);
                    if (lrbId != ObjectId.Null)
                    {
                        result.Add(lrbId);
                        objsCount++;
                    }

                    // Stored per stripe; these areas are not part of LastLombadaArea or
                    // CalculateArea.
                    double currentArea = GetArea(new List<Point2d> { lp1, lp2, lp3, lp4 });
                    LastLreAreas.Add(currentArea);
                    LreObjectCounts.Add(objsCount);
                };

                // oneWay gives one full-length stripe, both gives one on each side, and otherwise
                // each side gets half the edge, the halves swapping sides when RetentionInvertFlow
                // is set.
                if (oneWay)
                {
                    drawLreStripe(pStart, pEnd, !invFlow);
                }
                else if (both)
                {
                    drawLreStripe(pStart, pEnd, !invFlow);
                    drawLreStripe(pStart, pEnd, invFlow);
                }
                else
                {
                    // pStart already carries the end trim and offsetVec, so halving the trimmed
                    // length distFull − 2·offset lands on the middle of the shifted edge.
                    Point2d midPoint = pStart + xAxis * (distFull - offset * 2.0) / 2.0;
                    drawLreStripe(midPoint, pEnd, !invFlow);
                    drawLreStripe(pStart, midPoint, invFlow);
                }
            }

            LastLombadaArea = _lastBgArea + _lastStripesArea;
            return result;
        }

        /// <summary>
        /// Builds one SOLID hatch with a loop per boundary id; returns ObjectId.Null for an empty
        /// list or when any step throws, so callers record only ids that were produced.
        /// </summary>
        private ObjectId CreateHatch(Transaction tr, BlockTableRecord btr, ObjectIdCollection loopIds, int colorIndex)
        {
            if (loopIds.Count == 0) return ObjectId.Null;
            try
            {
                Hatch hatch = new Hatch();
                btr.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                // The hatch is already in the space and the transaction before its pattern and
                // loops are set.
                hatch.SetDatabaseDefaults();
                hatch.Normal = Vector3d.ZAxis;
                hatch.Elevation = 0.0;
                hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                foreach (ObjectId loopId in loopIds)
                {
                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { loopId });
                }
                hatch.EvaluateHatch(true);
                return hatch.ObjectId;
            }
            catch { return ObjectId.Null; }
        }

        private Polyline CreatePolyline(List<Point2d> pts, int color)
        {
            Polyline pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = true;
            pl.ColorIndex = color;
            return pl;
        }

        /// <summary>
        /// Sutherland–Hodgman clip against one half-plane: a point is kept when its offset from
        /// linePt has a dot product with inDir of at least −1e-6. Each edge runs from the previous
        /// vertex p2 to p1; where it crosses the line the intersection is added, then p1 if it is
        /// inside, so the output keeps the input's vertex order.
        /// </summary>
        private List<Point2d> ClipPoly(List<Point2d> poly, Point2d linePt, Vector2d inDir)
        {
            List<Point2d> outList = new List<Point2d>();
            if (poly.Count == 0) return outList;
            for (int i = 0; i < poly.Count; i++)
            {
                Point2d p1 = poly[i];
                Point2d p2 = poly[(i == 0) ? poly.Count - 1 : i - 1];
                bool p1In = (p1 - linePt).DotProduct(inDir) >= -1e-6;
                bool p2In = (p2 - linePt).DotProduct(inDir) >= -1e-6;
                if (p1In != p2In)
                {
                    Vector2d dir = p1 - p2;
                    // t solves (p2 + dir·t − linePt)·inDir = 0, the parameter where the edge meets
                    // the clipping line.
                    double t = (linePt - p2).DotProduct(inDir) / dir.DotProduct(inDir);
                    Point2d ip = p2 + dir * t;
                    outList.Add(ip);
                }
                if (p1In) outList.Add(p1);
            }
            return outList;
        }

        /// <summary>
        /// Shoelace formula; the absolute value makes it independent of winding, e.g.
        /// (0,0),(1,0),(1,1),(0,1) sums to −2, giving an area of 1.
        /// </summary>
        private double GetArea(List<Point2d> pts)
        {
            if (pts.Count < 3) return 0;
            double area = 0;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                area += (pts[j].X + pts[i].X) * (pts[j].Y - pts[i].Y);
            return Math.Abs(area / 2.0);
        }

        /// <summary>
        /// Ignores its arguments and returns the background and stripe areas from the last Draw,
        /// without retention stripes.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection ids) => _lastBgArea + _lastStripesArea;
    }

    public class LombadaAMarking : LombadaBaseMarking
    {
        public override string Name => "Lombada Tipo A";
        public override string DisplayName => "Lombada Tipo A";
        /// <summary>
        /// Default extent along the flow; all geometry is inherited unchanged.
        /// </summary>
        public override double DefaultWidth => 3.70;
        public override string HelpTitle => "Lombada Tipo A (3.70m)";
    }

    public class LombadaBMarking : LombadaBaseMarking
    {
        public override string Name => "Lombada Tipo B";
        public override string DisplayName => "Lombada Tipo B";
        public override double DefaultWidth => 1.50;
        public override string HelpTitle => "Lombada Tipo B (1.50m)";
    }
}
