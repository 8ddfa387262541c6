/*
 * Draws a straight-ahead arrow as one closed seven-vertex polyline plus a hatch bound to it, and
 * sums the polyline area afterwards. Draw first finds an insertion point and heading. These come
 * either straight from the config or from a station and lateral offset on a Civil alignment. It
 * then picks the arrow's dimensions from the ArrowModel text, builds the outline in local
 * coordinates pointing along +Y, and moves it into place with one rotate-then-translate matrix.
 * The polyline must be in the database before the hatch loop can reference it, and CalculateArea
 * counts only the polyline ids that Draw returns.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using System;

namespace RoadMarking.Strategies.Simbolos
{
    /// <summary>
    /// Draw reads none of the label or default properties; the arrow's size comes only from
    /// config.ArrowModel.
    /// </summary>
    public class PolylineArrowStrategy : IMarkingStrategy
    {
        private double _lastCalculatedArea;

        public string Category => "Símbolos e Legendas";
        public string DisplayName => "Siga em Frente";
        public string Description => "Seta direcional desenhada com polilinhas para otimização de performance (substitui blocos).";

        public string WidthLabel => "Largura Base (m):";
        public string DashLengthLabel => "Comprimento (m):";
        public string SpacingLabel => "N/A:";
        public string LineSpacingLabel => "N/A:";

        public double DefaultWidth => 1.50;
        public double DefaultDashLength => 5.00;
        public double DefaultSpacing => 0.0;
        public double DefaultLineSpacing => 0.0;

        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "Seta Direcional (Polilinha)";
        public string HelpDescription => "Desenha setas e símbolos baseados em Polilinhas em vez de Blocos para um arquivo DWG mais leve e de melhor performance.";
        public string HelpHint => "A geometria é adaptada e rotacionada no alinhamento.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;

            // Both new entities go into whichever space is current in the working database,
            // through the caller's transaction, which is left to commit or abort them.
            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // If anything throws, the exception is passed on to the caller and the rest of the
            // symbol is not drawn.
            try
            {
                double originX = 0, originY = 0, rotation = 0;

                if (config.Mode == InsertionMode.ByPointAndAngle)
                {
                    originX = config.Point1.X;
                    originY = config.Point1.Y;
                    rotation = config.InsertionAngle;
                }
                else
                {
                    Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    // An id that is not an alignment ends the draw with an empty collection, so
                    // nothing is created.
                    if (alignment == null) return ids;

                    // The station used is the start station shifted by the initial offset, e.g.
                    // 120 + 5 gives 125, and PointLocation puts the origin LateralOffset away from
                    // the centerline there.
                    double totalStation = config.StartStation + config.InitialOffset;
                    double offsetVal = config.LateralOffset;
                    alignment.PointLocation(totalStation, offsetVal, ref originX, ref originY);
                    // GetParameterAtDistance takes a length along the curve, not a station, so the
                    // starting station is subtracted: StartingStation 100 and station 125 ask for
                    // distance 25; the first derivative there is the tangent.
                    Vector3d deriv = alignment.GetFirstDerivative(alignment.GetParameterAtDistance(totalStation - alignment.StartingStation));
                    // Only the XY part is kept and normalized; its Angle is the tangent heading,
                    // counterclockwise from +X in radians.
                    Vector2d normal2d = new Vector2d(deriv.X, deriv.Y).GetNormal();
                    rotation = normal2d.Angle;
                }

                Polyline plArrow = new Polyline();

                // Parametric arrow dimensions based on the selected arrow model
                double totalHeight = 5.0;     // Default
                double topWidth = 0.75;      // Default
                double neckY = 3.5;          // Default
                double stemWidth = 0.15;     // Default

                // Customizes depending on config or other inputs
                if (config.ArrowModel != null)
                {
                    // Substring tests on the model text, with comma decimals, are checked in this
                    // order and the first match wins; null or any other text keeps the 5.0 m
                    // defaults. The 7,50 model only lengthens height and neck, keeping both
                    // widths.
                    if (config.ArrowModel.Contains("7,50"))
                    {
                        totalHeight = 7.5;
                        neckY = 5.25;
                    }
                    else if (config.ArrowModel.Contains("1,25"))
                    {
                        totalHeight = 1.25;
                        topWidth = 0.5;
                        neckY = 0.5;
                        stemWidth = 0.15;
                    }
                    else if (config.ArrowModel.Contains("2,00"))
                    {
                        totalHeight = 2.0;
                        topWidth = 0.5;
                        neckY = 0.8;
                        stemWidth = 0.15;
                    }
                }

                // Polyline definition (Local coordinates, pointing Up along Y)
                // Tail bottom left
                plArrow.AddVertexAt(0, new Point2d(-stemWidth / 2, 0), 0, 0, 0);
                // Tail bottom right
                plArrow.AddVertexAt(1, new Point2d(stemWidth / 2, 0), 0, 0, 0);
                // Tail top right (before neck)
                plArrow.AddVertexAt(2, new Point2d(stemWidth / 2, neckY), 0, 0, 0);
                // Neck right
                plArrow.AddVertexAt(3, new Point2d(topWidth / 2, neckY), 0, 0, 0);
                // Head tip
                plArrow.AddVertexAt(4, new Point2d(0, totalHeight), 0, 0, 0);
                // Neck left
                plArrow.AddVertexAt(5, new Point2d(-topWidth / 2, neckY), 0, 0, 0);
                // Tail top left
                plArrow.AddVertexAt(6, new Point2d(-stemWidth / 2, neckY), 0, 0, 0);

                // Closing joins the tail-top-left vertex back to tail-bottom-left, giving the
                // hatch a closed loop.
                plArrow.Closed = true;
                plArrow.ColorIndex = config.ColorIndex;

                // Apply 2D transformation: Translate + Rotate
                Matrix3d transform = Matrix3d.Displacement(new Vector3d(originX, originY, 0)) *
                                     Matrix3d.Rotation(rotation - (Math.PI / 2.0), Vector3d.ZAxis, Point3d.Origin);

                // The right-hand matrix applies first: the outline turns about the origin by
                // rotation − 90° so its +Y tip follows the heading, then shifts to the origin.
                // E.g. rotation 0 turns the tip (0, 5) into (5, 0), and origin (10, 20) moves it
                // to (15, 20).
                plArrow.TransformBy(transform);

                btr.AppendEntity(plArrow);
                tr.AddNewlyCreatedDBObject(plArrow, true);
                // The ObjectId exists only after the append, so ids.Add and the hatch loop must
                // follow these calls.
                ids.Add(plArrow.ObjectId);

                // HATCH AUTO-GEN
                Hatch acHatch = new Hatch();
                // The hatch is put in the database before its loop is added, since AppendLoop with
                // ObjectIds refers to entities already stored there.
                btr.AppendEntity(acHatch);
                tr.AddNewlyCreatedDBObject(acHatch, true);
                acHatch.SetDatabaseDefaults();
                acHatch.Normal = Vector3d.ZAxis;
                acHatch.Elevation = 0.0;
                acHatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)config.ColorIndex);
                acHatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                acHatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { plArrow.ObjectId });
                acHatch.EvaluateHatch(true);
                // The returned collection holds the polyline id first, then the hatch id.
                ids.Add(acHatch.ObjectId);
            }
            catch (Exception)
            {
                throw;
            }
            return ids;
        }

        /// <summary>
        /// Hatch ids fail the Polyline cast and are skipped, so for Draw's output this is the
        /// outline area alone; an empty collection gives 0.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection ids)
        {
            double totalArea = 0;
            foreach (ObjectId id in ids)
            {
                Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (pl != null)
                {
                    totalArea += pl.Area;
                }
            }
            return totalArea;
        }
    }
}
