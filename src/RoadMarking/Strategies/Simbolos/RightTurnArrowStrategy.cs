/*
 * Draws a right-turn arrow whose outline comes from a parametric generator, as one closed polyline
 * plus a hatch bound to it. Draw picks one of two parameter sets from the ArrowModel text and
 * turns the generator's vertex list into a polyline in local coordinates. It then orients and
 * places that polyline from either the config point and angle or a station and offset on an
 * alignment. The polyline joins the active document's current space before the hatch loop
 * references it, and CalculateArea later sums only the polylines among the returned ids.
 */
using System;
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
    public class RightTurnArrowStrategy : IMarkingStrategy
    {
        public string DisplayName => "Seta Direcional à Direita";
        public string Category => "Símbolos e Legendas";
        public string Description => "Seta direcional de conversão à direita (Paramétrica).";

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

        public string HelpTitle => "Seta de Conversão à Direita";
        public string HelpDescription => "Seta de conversão à direita totalmente paramétrica segundo normativas.";
        public string HelpHint => "Seta paramétrica baseada nos parâmetros A a N.";

        /// <summary>
        /// The hatch id fails the Polyline cast and adds nothing, so on Draw's output this is the
        /// outline area; an empty collection gives 0.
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
            RightTurnArrowParameters parameters = RightTurnArrowParameters.Model1();
            // Model1 stays unless the text contains "7,50"; null or any other text keeps Model1.
            if (config.ArrowModel != null && config.ArrowModel.Contains("7,50"))
            {
                parameters = RightTurnArrowParameters.Model2();
            }

            RightTurnArrowGenerator generator = new RightTurnArrowGenerator(parameters);
            GeometryResult result = generator.Generate();
            
            Polyline arrow = new Polyline();
            // Vertices go in list order with zero bulge, so every edge is straight, and closing
            // joins the last vertex to the first.
            for (int i = 0; i < result.Vertices.Count; i++)
            {
                arrow.AddVertexAt(i, result.Vertices[i], 0, 0, 0);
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
                // If the id is not an alignment, origin and rotation stay zero and the arrow is
                // still drawn, at the drawing origin with its tip along +X.
                if (alignment != null)
                {
                    // Start station plus initial offset gives the station; subtracting the
                    // alignment's starting station turns it into a distance for the parameter
                    // lookup, and the normalized tangent there supplies the heading.
                    double totalStation = config.StartStation + config.InitialOffset;
                    double offsetVal = config.LateralOffset;
                    alignment.PointLocation(totalStation, offsetVal, ref originX, ref originY);
                    Vector3d deriv = alignment.GetFirstDerivative(alignment.GetParameterAtDistance(totalStation - alignment.StartingStation));
                    Vector2d normal2d = new Vector2d(deriv.X, deriv.Y).GetNormal();
                    rotation = normal2d.Angle;
                }
            }

            // Rotation applies before displacement; the −90° turns the generator's +Y tip to the
            // heading, so rotation π/2 (north) needs no turn at all.
            Matrix3d transform = Matrix3d.Displacement(new Vector3d(originX, originY, 0.0)) *
                                 Matrix3d.Rotation(rotation - (Math.PI / 2.0), Vector3d.ZAxis, Point3d.Origin);

            arrow.TransformBy(transform);

            // Unlike the straight-ahead arrow, this uses the active document's database for the
            // current space.
            BlockTableRecord currentSpace = tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
            ObjectId arrowId = currentSpace.AppendEntity(arrow);
            tr.AddNewlyCreatedDBObject(arrow, true);

            Hatch hatch = new Hatch();
            // Here defaults are set before the append; the loop is still added only once both
            // arrow and hatch are in the database.
            hatch.SetDatabaseDefaults();
            hatch.Normal = Vector3d.ZAxis;
            hatch.Elevation = 0.0;
            ObjectId hatchId = currentSpace.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
            // Only the hatch receives config.ColorIndex; the outline polyline keeps its default
            // color.
            hatch.ColorIndex = config.ColorIndex;
            ObjectIdCollection loopIds = new ObjectIdCollection { arrowId };
            hatch.AppendLoop(HatchLoopTypes.Default, loopIds);
            hatch.EvaluateHatch(true);

            // Ordered outline first, hatch second.
            ObjectIdCollection results = new ObjectIdCollection();
            results.Add(arrowId);
            results.Add(hatchId);
            return results;
        }
    }
}
