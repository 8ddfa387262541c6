/*
 * Draws give-way line dashes, either between two picked points or at one station of a Civil 3D
 * alignment. Each dash is first built as a closed four-vertex polyline; then one solid hatch fills
 * all the dashes and the polylines are erased. Draw chooses the geometry branch from config.Mode
 * and adds each rectangle's area to _lastCalculatedArea before the rectangle is erased. It returns
 * a collection that is either empty or holds the hatch id. CalculateArea returns that stored sum,
 * so it only means something after Draw has run on the same instance.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies
{
    /// <summary>
    /// Estratégia para Linhas de Dê a Preferência (LDP). NBR 11862.
    /// Linhas transversais tracejadas de cor branca logo antes dos cruzamentos.
    /// </summary>
    public class LdpMarking : IMarkingStrategy
    {
        public string Category => "Transversais";
        public string DisplayName => "LDP";
        public string Description => "Linha de Dê a Preferência (Tracejada).";

        public string WidthLabel => "Largura da Linha - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço - e (m):";
        public string LineSpacingLabel => "Largura da Via - d (m):";

        /// <summary>
        /// These defaults give four dashes across a 3.50 m road: at offsets 0, 1.0, 2.0 and 3.0,
        /// each 0.50 long and 0.40 thick.
        /// </summary>
        public double DefaultWidth => 0.40;
        public double DefaultDashLength => 0.50;
        public double DefaultSpacing => 0.50;
        public double DefaultLineSpacing => 3.50;
        
        public int DefaultColorIndex => 7; // Branco
        
        public string HelpTitle => "LDP: Linha de Dê a Preferência";
        public string HelpDescription => "Linha transversal tracejada branca que indica ao condutor o local onde ele deve parar o veículo, se necessário, para dar a preferência.";
        public string HelpHint => "Mapeamento:\n• Largura (l): A espessura da linha (ex: 0.40m).\n• Traço (t): Comprimento do traço tracejado transversal (ex: 0.50m).\n• Inverter Lados joga a espessura da linha para trás do clique/estaca.";

        /// <summary>
        /// Written only by Draw, which resets it to zero at the start of every call. CalculateArea
        /// reads it back.
        /// </summary>
        private double _lastCalculatedArea;

        /// <summary>
        /// Returns an empty collection when there is nothing to draw, when the alignment id does
        /// not open as an Alignment, or when an exception is caught.
        /// </summary>
        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection result = new ObjectIdCollection();
            _lastCalculatedArea = 0;
            
            ObjectIdCollection dashObjects = new ObjectIdCollection();

            // Dashes go into the working database's current space, not into a space taken from the
            // alignment, so the two-point mode works without an alignment.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Each of the three dimensions is raised to at least 0.1, so zero or negative input
            // cannot produce degenerate rectangles or a loop that never advances.
            double lineWidth = Math.Max(config.Width, 0.1); // Largura da Linha (ex: 0.40m)
            double dashLength = Math.Max(config.DashLength, 0.1); // Traço (ex: 0.50m)
            double spacing = Math.Max(config.Spacing, 0.1); // Espaço (ex: 0.50m)

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // A default config with both points at the origin is treated as "nothing
                    // picked".
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)
                        return result;

                    // The points are projected to 2D; Z is dropped and the dashes lie at elevation
                    // zero.
                    Vector2d v = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    double length = v.Length;
                    
                    // v é a direção ao longo da via
                    Vector2d uDir = v.GetNormal();
                    // uPerp é a direção de avanço transversal (atravessar a pista)
                    Vector2d uPerp = new Vector2d(-uDir.Y, uDir.X);

                    // Flipping uPerp moves the rectangles' thickness to the other side of the
                    // picked line; the dash positions stay the same.
                    if (config.InvertSides)
                        uPerp = uPerp.Negate();

                    // Distance walked from Point1 along uDir; each dash starts at this value.
                    double currentArc = 0;
                    Point2d p1_2d = new Point2d(config.Point1.X, config.Point1.Y);

                    // Geometria LDP (ReferenceData S331.dxf):
                    // Cada traço é um polyline fechado de 4 vértices:
                    // Bottom Left: (0,0), Bottom Right: (t,0), Top Right: (t,l), Top Left: (0,l)
                    while (currentArc < length)
                    {
                        // The last dash is cut at Point2. Example with a length of 3.2, t 0.5 and
                        // e 0.5: dashes start at 0, 1.0, 2.0 and 3.0, and the last one is 0.2
                        // long. Remainders of 0.01 or less are dropped.
                        double segLen = Math.Min(dashLength, length - currentArc);
                        if (segLen <= 0.01) break;

                        Polyline p_line = new Polyline();
                        
                        // The corners run p1→p2 along the picked line, then p3 and p4 offset by
                        // the thickness l, giving a t × l rectangle.
                        Point2d p1 = p1_2d + uDir * currentArc;
                        Point2d p2 = p1 + uDir * segLen;
                        Point2d p3 = p2 + uPerp * lineWidth;
                        Point2d p4 = p1 + uPerp * lineWidth;

                        p_line.AddVertexAt(0, p1, 0, 0, 0);
                        p_line.AddVertexAt(1, p2, 0, 0, 0);
                        p_line.AddVertexAt(2, p3, 0, 0, 0);
                        p_line.AddVertexAt(3, p4, 0, 0, 0);
                        p_line.Closed = true;

                        // The area is read from the polyline before it is erased below; in the
                        // example it adds 0.5 × 0.4 = 0.2 per full dash.
                        _lastCalculatedArea += p_line.Area;

                        btr.AppendEntity(p_line);
                        tr.AddNewlyCreatedDBObject(p_line, true);
                        dashObjects.Add(p_line.ObjectId);

                        // Advances by one full dash-plus-space period from the start of the
                        // current dash.
                        currentArc += dashLength + spacing;
                    }
                }
                else // ByAlignment
                {
                    // A wrong object type or a missing alignment ends the call with an empty
                    // result.
                    Alignment align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (align == null) return result;

                    // The station is clamped so that both it and the station plus the thickness l
                    // stay in the alignment's range, so PointLocation is always asked for a
                    // station that exists.
                    double initialStation = config.StartStation + config.InitialOffset;
                    // With InvertSides the thickness goes back to station minus l, so the floor is
                    // raised by l; otherwise it goes forward, so the ceiling is lowered by l.
                    double minStation = align.StartingStation + (config.InvertSides ? lineWidth : 0);
                    double maxStation = align.EndingStation - (config.InvertSides ? 0 : lineWidth);
                    if (initialStation < minStation) initialStation = minStation;
                    if (initialStation > maxStation) initialStation = maxStation;

                    // A Largura da Via (d) representa a "Largura Total" de marcação transversal
                    double totalWidth = Math.Max(config.LineSpacing, 1.0);
                    // The signed thickness along the stations; both edges of every dash use this
                    // same station pair.
                    double stationDirection = config.InvertSides ? -lineWidth : lineWidth;

                    // In this mode the dashes march sideways across the road from the lateral
                    // offset, and their thickness l lies along the alignment.
                    double lateralOffsetStart = config.LateralOffset;
                    double currentTotalWidth = 0;

                    // Geometria LDP (ReferenceData S331.dxf):
                    // Cada traço (Estaca a Estaca / Offset a Offset)
                    while (currentTotalWidth < totalWidth)
                    {
                        double availableWidth = totalWidth - currentTotalWidth;
                        // The width d, floored at 1.0, is filled by dash-plus-space periods, and
                        // the last dash is cut to what remains. Example: d 3.5, t 0.5, e 0.5 gives
                        // dashes at 0, 1.0, 2.0 and 3.0, with the fourth being the full 0.5.
                        double actualDashLength = Math.Min(dashLength, availableWidth);
                        if (actualDashLength <= 0.01) break;

                        Polyline p_line = new Polyline();
                        
                        // The dash spans offsets lat1 to lat2 and stations initialStation to
                        // initialStation ± l. The four PointLocation calls trace its corners in
                        // order.
                        double lat1 = lateralOffsetStart;
                        double lat2 = lateralOffsetStart + actualDashLength;

                        double px1 = 0, py1 = 0, px2 = 0, py2 = 0, px3 = 0, py3 = 0, px4 = 0, py4 = 0;

                        // P1 e P2 Offsets do mesmo Sta. Inicial
                        align.PointLocation(initialStation, lat1, ref px1, ref py1);
                        p_line.AddVertexAt(0, new Point2d(px1, py1), 0, 0, 0);

                        align.PointLocation(initialStation, lat2, ref px2, ref py2);
                        p_line.AddVertexAt(1, new Point2d(px2, py2), 0, 0, 0);

                        // P3 e P4 Offsets do mesmo Sta. Inicial + Espessura da Linha (l)
                        align.PointLocation(initialStation + stationDirection, lat2, ref px3, ref py3);
                        p_line.AddVertexAt(2, new Point2d(px3, py3), 0, 0, 0);

                        align.PointLocation(initialStation + stationDirection, lat1, ref px4, ref py4);
                        p_line.AddVertexAt(3, new Point2d(px4, py4), 0, 0, 0);

                        p_line.Closed = true;

                        _lastCalculatedArea += p_line.Area;

                        btr.AppendEntity(p_line);
                        tr.AddNewlyCreatedDBObject(p_line, true);
                        dashObjects.Add(p_line.ObjectId);
                        
                        // The lateral position and the consumed width advance together by the same
                        // period, so the loop test and the offset stay in step.
                        lateralOffsetStart += dashLength + spacing;
                        currentTotalWidth += dashLength + spacing;
                    }
                }

                // ===========================================
                // APLICAR HACHURA (Padrão Sólido)
                // ===========================================
                if (dashObjects.Count > 0)
                {
                    // The hatch is added to the block and the transaction before its loops are
                    // appended, because AppendLoop with object ids works on a database-resident
                    // hatch.
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0;
                    // The colour and the SOLID pattern are fixed here; config.ColorIndex and
                    // config.HatchPattern are not read by this class.
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)DefaultColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    // Each rectangle becomes its own outer loop, so separated dashes are filled
                    // independently within one hatch entity.
                    foreach (ObjectId id in dashObjects)
                    {
                        hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { id });
                    }

                    // EvaluateHatch computes the fill from the loops while the boundary polylines
                    // still exist.
                    hatch.EvaluateHatch(true);
                    result.Add(hatch.ObjectId);

                    // Remover os bordos para ficar a faixa pintada chapada
                    foreach (ObjectId id in dashObjects)
                    {
                        // The boundary polylines are erased once the hatch is evaluated, so only
                        // the filled hatch is left in the drawing.
                        var obj = tr.GetObject(id, OpenMode.ForWrite);
                        obj.Erase();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown and not rethrown. The caller gets result as it stood, and
                // anything already added to the transaction stays unless the caller aborts it.
                System.Windows.MessageBox.Show("Erro LDP: " + ex.Message + "\n" + ex.StackTrace, "RoadMarking Builder");
            }

            return result;
        }

        /// <summary>
        /// Both arguments are ignored; the value comes from the last Draw call.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
