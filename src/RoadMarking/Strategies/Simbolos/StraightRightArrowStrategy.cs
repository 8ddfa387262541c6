/*
 * Draws a combined straight-or-right-turn arrow from a parametric generator as one closed polyline
 * and a hatch bound to it. Draw picks one of two parameter sets by the ArrowModel text and builds
 * the outline from the generator's point list, in local coordinates pointing along +Y. It then
 * rotates and moves it using either the config point and angle or a station and offset on an
 * alignment. Both entities go into the active document's current space, the polyline before the
 * hatch that references it, and CalculateArea sums the polyline areas among the returned ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Models.Symbols;

namespace RoadMarking.Strategies.Simbolos
{
    public class StraightRightArrowStrategy : IMarkingStrategy
    {
        public string DisplayName => "Siga em Frente ou Vire à Direita";
        public string Category => "Símbolos e Legendas";
        public string Description => "Seta direcional combinada Siga em Frente ou Vire à Direita (Paramétrica).";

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

        public string HelpTitle => "Siga em Frente ou Vire à Direita";
        public string HelpDescription => "Seta combinada totalmente paramétrica segundo normativas.";
        public string HelpHint => "Seta paramétrica baseada nos parâmetros A a Q.";

        /// <summary>
        /// The hatch id yields null from the cast and is skipped; for Draw's output the sum is the
        /// outline area, and an empty collection gives 0.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection ids)
        {
            double totalArea = 0.0;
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

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            // Escolhe os parâmetros de acordo com o seletor (Texto da combo)
            StraightRightArrowParameters parameters = StraightRightArrowParameters.Model1();
            // The "7,50" text selects Model2; null or anything else keeps Model1.
            if (config.ArrowModel != null && config.ArrowModel.Contains("7,50"))
            {
                parameters = StraightRightArrowParameters.Model2();
            }

            StraightRightArrowGenerator generator = new StraightRightArrowGenerator(parameters);
            
            // Generate returns the outline points directly; they are added in list order with zero
            // bulge and then closed, so the last point joins back to the first.
            System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d> coords = generator.Generate();
            
            Polyline arrow = new Polyline();
            for (int i = 0; i < coords.Count; i++)
            {
                arrow.AddVertexAt(i, coords[i], 0, 0, 0);
            }
            arrow.Closed = true;

            double originX = 0;
            double originY = 0;
            double rotation = 0;

            if (config.Mode == InsertionMode.ByPointAndAngle)
            {
                originX = config.Point1.X;
                originY = config.Point1.Y;
                rotation = config.InsertionAngle;
            }
            else
            {
                Alignment alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                // When the id is not an alignment, zero origin and rotation are kept and the arrow
                // is drawn at the drawing origin, tip along +X.
                if (alignment != null)
                {
                    // E.g. start station 200 with initial offset 10 gives station 210; with the
                    // alignment starting at 200, the tangent is taken at distance 10 along the
                    // curve.
                    double totalStation = config.StartStation + config.InitialOffset;
                    double offsetVal = config.LateralOffset;
                    alignment.PointLocation(totalStation, offsetVal, ref originX, ref originY);
                    Vector3d deriv = alignment.GetFirstDerivative(alignment.GetParameterAtDistance(totalStation - alignment.StartingStation));
                    Vector2d normal2d = new Vector2d(deriv.X, deriv.Y).GetNormal();
                    rotation = normal2d.Angle;
                }
            }

            // Rotation happens about the origin before the move. Rotation π (heading west) turns
            // the local tip by π/2, from +Y to −X.
            Matrix3d transform = Matrix3d.Displacement(new Vector3d(originX, originY, 0.0)) *
                                 Matrix3d.Rotation(rotation - (Math.PI / 2.0), Vector3d.ZAxis, Point3d.Origin);

            arrow.TransformBy(transform);

            // Current space of the active document's database, opened for write in the caller's
            // transaction.
            BlockTableRecord currentSpace = tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
            ObjectId arrowId = currentSpace.AppendEntity(arrow);
            tr.AddNewlyCreatedDBObject(arrow, true);

            Hatch hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            hatch.Normal = Vector3d.ZAxis;
            hatch.Elevation = 0.0;
            ObjectId hatchId = currentSpace.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
            // Only the hatch takes config.ColorIndex; the outline polyline keeps its default
            // color.
            hatch.ColorIndex = config.ColorIndex;
            ObjectIdCollection loopIds = new ObjectIdCollection { arrowId };
            hatch.AppendLoop(HatchLoopTypes.Default, loopIds);
            hatch.EvaluateHatch(true);

            // The outline id comes first, then the hatch id.
            ObjectIdCollection results = new ObjectIdCollection();
            results.Add(arrowId);
            results.Add(hatchId);
            return results;
        }
    }
}
