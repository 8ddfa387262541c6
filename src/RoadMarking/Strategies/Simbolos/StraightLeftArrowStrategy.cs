/*
 * Draws a combined direction arrow as a closed polyline with a hatch fill and reports the polyline
 * area. The chosen parameter model drives a generator whose vertex list becomes the outline, built
 * in the symbol's own frame. Placement comes either from a picked point and angle or from an
 * alignment station and side offset, applied as a rotation about the origin followed by a move.
 * The outline and hatch are added to the active document's current space inside the caller's
 * transaction, and both ids are returned.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Utils;
using RoadMarking.Core.Models;
using RoadMarking.Core.Models.Symbols;

using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RoadMarking.Strategies.Simbolos
{
    public class StraightLeftArrowStrategy : IMarkingStrategy
    {
        public string DisplayName => "Siga em Frente ou Vire à Esquerda";
        public string Category => "Símbolos e Legendas";
        public string Description => "Seta direcional combinada Siga em Frente ou Vire à Esquerda (Paramétrica).";
        public string WidthLabel => "Largura Base (m):";
        public string DashLengthLabel => "Comprimento (m):";
        public string SpacingLabel => "N/A:";
        public string LineSpacingLabel => "N/A:";

        public double DefaultWidth => 1.5;
        public double DefaultDashLength => 5.0;
        public double DefaultSpacing => 0.0;
        public double DefaultLineSpacing => 0.0;
        public int DefaultColorIndex => 7;
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "Siga em Frente ou Vire à Esquerda";
        public string HelpDescription => "Seta combinada totalmente paramétrica segundo normativas.";
        public string HelpHint => "Seta paramétrica baseada nos parâmetros A a Q.";

        /// <summary>
        /// Adds up Polyline.Area for each id that opens as a polyline, so a hatch id adds nothing
        /// and an empty collection gives 0.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection ids)
        {
            double totalArea = 0;
            foreach (ObjectId id in ids)
            {
                var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (pl != null) totalArea += pl.Area;
            }
            return totalArea;
        }

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            var param = StraightLeftArrowParameters.Model1();

            // Model2 only when the model name contains 7,50; null or any other name keeps Model1.
            if (config.ArrowModel != null && config.ArrowModel.Contains("7,50"))
            {
                param = StraightLeftArrowParameters.Model2();
            }

            var generator = new StraightLeftArrowGenerator(param);
            var vertices = generator.Generate();

            Polyline pl = new Polyline();
            for (int i = 0; i < vertices.Count; i++)
            {
                // Each vertex goes in with bulge 0 and no width, giving straight edges; closing
                // joins the last vertex back to the first.
                pl.AddVertexAt(i, vertices[i], 0, 0, 0);
            }
            pl.Closed = true;

            double startX = 0;
            double startY = 0;
            double rotation = 0;

            if (config.Mode == InsertionMode.ByPointAndAngle)
            {
                startX = config.Point1.X;
                startY = config.Point1.Y;
                rotation = config.InsertionAngle;
            }
            else
            {
                var alignment = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                if (alignment != null)
                {
                    double currentStation = config.StartStation + config.InitialOffset;
                    double lateralOffset = config.LateralOffset;

                    // PointLocation fills startX and startY with the point at that station and
                    // side offset.
                    alignment.PointLocation(currentStation, lateralOffset, ref startX, ref startY);

                    // GetParameterAtDistance takes a length from the start, so the starting
                    // station is subtracted: station 1050 on an alignment starting at 1000 is
                    // distance 50.
                    Vector3d deriv = alignment.GetFirstDerivative(alignment.GetParameterAtDistance(currentStation - alignment.StartingStation));
                    Vector2d normal = new Vector2d(deriv.X, deriv.Y).GetNormal();
                    rotation = normal.Angle;
                }
            }

            // The −π/2 lines local +Y up with the direction angle; since rotation is applied about
            // the origin before the move, the shape turns in place and then goes to startX,
            // startY.
            Matrix3d transform = Matrix3d.Displacement(new Vector3d(startX, startY, 0)) *
                                 Matrix3d.Rotation(rotation - (Math.PI / 2.0), Vector3d.ZAxis, Point3d.Origin);
            pl.TransformBy(transform);

            var ms = tr.GetObject(Application.DocumentManager.MdiActiveDocument.Database.CurrentSpaceId, OpenMode.ForWrite)
                     as BlockTableRecord;
            ObjectId plId = ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);

            // The hatch is in the current space before SetHatchPattern and AppendLoop run, and its
            // loop refers to the polyline appended just above.
            var hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            hatch.Normal = Vector3d.ZAxis;
            hatch.Elevation = 0.0;
            ObjectId hatchId = ms.AppendEntity(hatch);
            tr.AddNewlyCreatedDBObject(hatch, true);

            hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
            hatch.ColorIndex = config.ColorIndex;

            var oidc = new ObjectIdCollection { plId };
            hatch.AppendLoop(HatchLoopTypes.Default, oidc);
            hatch.EvaluateHatch(true);

            // The polyline id comes first and the hatch id second.
            return new ObjectIdCollection { plId, hatchId };
        }
    }
}
