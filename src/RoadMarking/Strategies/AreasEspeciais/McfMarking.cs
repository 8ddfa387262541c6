/*
 * Draws a rail-crossing marking on the road as solid hatches: two crossing diagonal bars forming
 * an X, plus up to one transverse bar on each side of it, and records the painted area. Draw first
 * fixes a centre point and a travel direction, either from two picked points or from a station and
 * lateral offset on a Civil 3D alignment. Every bar is then built through one local routine that
 * hatches a temporary rectangle and erases its outline. The paint area is worked out from the bar
 * dimensions, not measured from the hatches. It is stored in a field and handed back by
 * CalculateArea, so CalculateArea only reflects the latest Draw on the same instance.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.AreasEspeciais
{
    public class McfMarking : IMarkingStrategy
    {
        /// <summary>
        /// Area from the last Draw. It is reset to 0 at the start of each Draw and set only after
        /// all bars are drawn, so a Draw that fails part-way leaves it at 0.
        /// </summary>
        private double _lastCalculatedArea = 0;

        // Metadados
        public string Category => "Sinalização Transversal";
        public string DisplayName => "MCF";
        public string Description => "Marcação de Cruzamento Rodoferroviário (Conjunto Completo).";

        public string WidthLabel => "Espessura dos Traços (m):";
        public string DashLengthLabel => "Comprimento do X (m):";
        public string SpacingLabel => "Largura da Faixa (m):";
        public string LineSpacingLabel => "Distância X até Linhas (m):";

        public double DefaultWidth => 0.4;
        public double DefaultDashLength => 6.0; // Comprimento do X na via
        public double DefaultSpacing => 3.0;    // Largura da faixa
        public double DefaultLineSpacing => 4.5;
        public int DefaultColorIndex => 7; // Branco
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        // Ajuda UI
        public string HelpTitle => "MCF: Cruzamento Rodoferroviário";
        public string HelpDescription => "Conjunto completo pintado na via: Linha Transversal + Espaço + 'X' + Espaço + Linha Transversal.";
        public string HelpHint => "Mapeamento:\n• A área BIM calcula a tinta exata gasta nas linhas transversais mais o 'X', descontando o centro cruzado.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedObjects = new ObjectIdCollection();
            _lastCalculatedArea = 0;
            
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(
                HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);
            
            // Lower bounds are 0.1 for bar thickness, 1.0 for the X length and the across width,
            // and 0 for the gap; larger values pass through unchanged.
            double w = System.Math.Max(config.Width, 0.1);
            double xLen = System.Math.Max(config.DashLength, 1.0);
            double xWidth = System.Math.Max(config.Spacing, 1.0);
            double gap = System.Math.Max(config.LineSpacing, 0.0);

            try
            {
                Logger.Info($"[MCF] Gerando Conjunto Ferroviário. X={xLen}m, Gap={gap}m.");
                
                Point3d centerBase;
                Vector2d flowDir, perpDir;
                
                // In two-point mode the points set the travel direction and the X is centred at
                // their midpoint. Nothing is drawn if both points are still at the origin or if
                // they lie under 0.1 apart.
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)
                        return generatedObjects;

                    Vector2d p1 = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y);
                    if (p1.Length < 0.1) return generatedObjects;

                    flowDir = p1.GetNormal();
                    // perpDir is flowDir turned 90° anticlockwise; every rectangle below is built
                    // from such a pair.
                    perpDir = new Vector2d(-flowDir.Y, flowDir.X);
                    centerBase = new Point3d((config.Point1.X + config.Point2.X) / 2.0, (config.Point1.Y + config.Point2.Y) / 2.0, 0.0);
                    // The configured X length is replaced by the distance between the two points,
                    // so in this mode the X spans exactly from one point to the other along the
                    // travel direction.
                    xLen = p1.Length;
                }
                else
                {
                    // In alignment mode the X is centred at StartStation, at the configured
                    // lateral offset; an id that is not an alignment yields no drawing.
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (alignment == null) return generatedObjects;

                    double centerSta = config.StartStation;
                    double pStart = centerSta - xLen / 2.0;
                    double pEnd = centerSta + xLen / 2.0;
                    double offset = config.LateralOffset;

                    double xs = 0, ys = 0, xe = 0, ye = 0, cx = 0, cy = 0;
                    alignment.PointLocation(pStart, offset, ref xs, ref ys);
                    alignment.PointLocation(pEnd, offset, ref xe, ref ye);
                    alignment.PointLocation(centerSta, offset, ref cx, ref cy);

                    // The travel direction is the chord between the points half an X length before
                    // and after the centre. On a curve it is therefore the average direction
                    // across the X, not the tangent at its centre.
                    Vector2d p1 = new Vector2d(xe - xs, ye - ys);
                    flowDir = p1.GetNormal();
                    perpDir = new Vector2d(-flowDir.Y, flowDir.X);
                    centerBase = new Point3d(cx, cy, 0.0);
                }

                if (config.InvertSides) flowDir = flowDir.Negate();

                // Função Local para desenhar um retângulo + Hachura Sólida na pista
                System.Action<Point3d, Vector2d, Vector2d, double, double> DrawLine = (cntr, dFlow, dPerp, len, thick) => {
                    Vector3d vFlow = new Vector3d(dFlow.X, dFlow.Y, 0);
                    Vector3d vPerp = new Vector3d(dPerp.X, dPerp.Y, 0);
                    
                    Point3d f1 = cntr + (vFlow * (len / 2.0)) + (vPerp * (thick / 2.0));
                    Point3d f2 = cntr - (vFlow * (len / 2.0)) + (vPerp * (thick / 2.0));
                    Point3d f3 = cntr - (vFlow * (len / 2.0)) - (vPerp * (thick / 2.0));
                    Point3d f4 = cntr + (vFlow * (len / 2.0)) - (vPerp * (thick / 2.0));

                    Polyline lwp = new Polyline();
                    lwp.AddVertexAt(0, new Point2d(f1.X, f1.Y), 0, 0, 0);
                    lwp.AddVertexAt(1, new Point2d(f2.X, f2.Y), 0, 0, 0);
                    lwp.AddVertexAt(2, new Point2d(f3.X, f3.Y), 0, 0, 0);
                    lwp.AddVertexAt(3, new Point2d(f4.X, f4.Y), 0, 0, 0);
                    lwp.Closed = true;
                    btr.AppendEntity(lwp);
                    tr.AddNewlyCreatedDBObject(lwp, true);

                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)DefaultColorIndex);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

                    ObjectIdCollection loopIds = new ObjectIdCollection();
                    loopIds.Add(lwp.ObjectId);
                    hatch.AppendLoop(HatchLoopTypes.Default, loopIds);

                    hatch.EvaluateHatch(true);
                    generatedObjects.Add(hatch.ObjectId);
                    lwp.Erase();
                };

                // 1. PRIMEIRA DIAGONAL DO X
                Vector2d vecStart = (flowDir * xLen) + (perpDir * xWidth);
                double lenStart = vecStart.Length;
                Vector2d dirStart = vecStart.GetNormal();
                Vector2d perpStart = new Vector2d(-dirStart.Y, dirStart.X);
                DrawLine(centerBase, dirStart, perpStart, lenStart, w);

                // 2. SEGUNDA DIAGONAL DO X
                Vector2d vecEnd = (flowDir * xLen) - (perpDir * xWidth);
                double lenEnd = vecEnd.Length;
                Vector2d dirEnd = vecEnd.GetNormal();
                Vector2d perpEnd = new Vector2d(-dirEnd.Y, dirEnd.X);
                DrawLine(centerBase, dirEnd, perpEnd, lenEnd, w);

                // --- CÁLCULO EXATO DA TINTA GASTA (Descontando o cruzamento via Produto Vetorial) ---
                double cross = System.Math.Abs(dirStart.X * dirEnd.Y - dirStart.Y * dirEnd.X);
                double overlapW = cross > 0.001 ? (w * w) / cross : (w * w);
                
                // X paint is both bar areas minus the shared rhombus, which would otherwise be
                // counted twice: 2 × 6.708 × 0.4 − 0.2 ≈ 5.167 with the defaults.
                double paintStart = (lenStart * w) + (lenEnd * w) - overlapW;
                // ------------------------------------------------------------------------------------------------

                // 3. LINHAS SECUNDÁRIAS (Lados)
                // Distância: Centro do X + Metade do X + Espaço + Metade do Traço
                double sideDist = (xLen / 2.0) + gap + (w / 2.0);
                // These straight-line centres are used outside alignment mode; in alignment mode
                // they are replaced by points measured along the alignment.
                Vector3d vAwayFlow = new Vector3d(flowDir.X, flowDir.Y, 0);
                Point3d leftCenter = centerBase + (vAwayFlow * sideDist);
                Point3d rightCenter = centerBase - (vAwayFlow * sideDist);

                // Side bars are placed by station at ±sideDist from StartStation, so they follow
                // the alignment's curvature. A bar whose station falls outside the alignment's
                // range is not drawn. Each bar's direction is taken toward a point 0.1 further
                // along in station.
                if (config.Mode == InsertionMode.ByAlignment)
                {
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    double leftSta = config.StartStation + sideDist;
                    double rightSta = config.StartStation - sideDist;

                    double lx = 0, ly = 0, rx = 0, ry = 0;
                    if (leftSta <= alignment.EndingStation)
                    {
                        alignment.PointLocation(leftSta, config.LateralOffset, ref lx, ref ly);
                        leftCenter = new Point3d(lx, ly, 0);
                        double lnx = 0, lny = 0;
                        alignment.PointLocation(leftSta + 0.1, config.LateralOffset, ref lnx, ref lny);
                        Vector2d lFlow = new Vector2d(lnx - lx, lny - ly).GetNormal();
                        // len = w along travel and thick = xWidth across it, so the bar is a
                        // transverse stripe as wide as the X.
                        DrawLine(leftCenter, lFlow, new Vector2d(-lFlow.Y, lFlow.X), w, xWidth);
                    }
                    if (rightSta >= alignment.StartingStation)
                    {
                        alignment.PointLocation(rightSta, config.LateralOffset, ref rx, ref ry);
                        rightCenter = new Point3d(rx, ry, 0);
                        double rnx = 0, rny = 0;
                        alignment.PointLocation(rightSta + 0.1, config.LateralOffset, ref rnx, ref rny);
                        Vector2d rFlow = new Vector2d(rnx - rx, rny - ry).GetNormal();
                        DrawLine(rightCenter, rFlow, new Vector2d(-rFlow.Y, rFlow.X), w, xWidth);
                    }
                }
                else
                {
                    // In straight placement both side bars share the travel direction of the X.
                    DrawLine(leftCenter, flowDir, perpDir, w, xWidth);
                    DrawLine(rightCenter, flowDir, perpDir, w, xWidth);
                }

                // Área Total Acumulada
                double paintSides = 2.0 * (xWidth * w);
                _lastCalculatedArea = paintStart + paintSides;

                Logger.Info($"[MCF] Conjunto completo gerado. Área Total de Tinta: {_lastCalculatedArea:F2}m².");
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and Draw returns the hatches created before it. The
                // stored area stays 0 because it is only set after every bar is drawn.
                Logger.Error("[MCF] Falha ao desenhar Conjunto Ferroviário.", ex);
            }

            return generatedObjects;
        }

        /// <summary>
        /// Ignores both arguments and returns the area stored by the latest Draw on this instance.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
