/*
 * Tests symbol insertion by replaying one pass of the symbol command through Insert: queued
 * answers for point and angle, the point prompt, a SymbolJig drag, then a point-and-angle config
 * built on the strategy's defaults and passed to ApplyMarking. The tests then check the inserted
 * block's outline, hatch and property set, the arrow models' lengths and area scaling, the four
 * go-straight lengths and the yield symbol's two sizes. Extents merges the boxes of a block's
 * outlines so that whole symbols can be measured and ordered.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Commands;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Strategies.Simbolos;
using Xunit;

namespace RenreBex.Tests.RoadMarking
{
    /// <summary>ABIM_SIMBOLOS behind its window: one pass of the command's loop, the point, the jig's angle and ApplyMarking.</summary>
    [Collection("Drawing")]
    public class SymbolTests
    {
        /// <summary>What ShowSymbolPalette does for one symbol once the window is confirmed, with the point and angle answered: its config holds the strategy's defaults, as the longitudinal one.</summary>
        internal static void Insert(IMarkingStrategy strategy, string arrowModel, string sipSpeedLimit, string point, string degrees)
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            // The point is consumed by GetPoint and the degrees by the jig's Drag, in that order.
            ed.Answers.Enqueue(point);
            ed.Answers.Enqueue(degrees);
            PromptPointResult ppr = ed.GetPoint(new PromptPointOptions("\nSelecione o ponto de inserção do símbolo (ou ESC para sair): "));
            var jig = new SymbolJig(ppr.Value, strategy.DisplayName, arrowModel, sipSpeedLimit);
            Assert.Equal(PromptStatus.OK, ed.Drag(jig).Status);
            MarkingConfig config = MarkingDrawing.Config(strategy, 0, 0);
            config.Mode = InsertionMode.ByPointAndAngle;
            // Both points are the picked point, so a symbol's start and end coordinates in its
            // property set are the same.
            config.Point1 = ppr.Value;
            config.Point2 = ppr.Value;
            // The angle comes from the jig's Rotation after the drag, not from the degrees string
            // directly.
            config.InsertionAngle = jig.Rotation;
            config.ArrowModel = arrowModel;
            config.SipSpeedLimit = sipSpeedLimit;
            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);
        }

        /// <summary>
        /// This starts from the first outline's box and adds each of the others; an empty array
        /// throws on outlines[0].
        /// </summary>
        private static Extents3d Extents(Polyline[] outlines) =>
            outlines.Skip(1).Aggregate(outlines[0].GeometricExtents, (box, p) => { box.AddExtents(p.GeometricExtents); return box; });

        [Fact]
        public void RightTurnArrow_StandsOnThePickedPointAlongTheDraggedAngle()
        {
            var drawing = new MarkingDrawing();
            var strategy = new RightTurnArrowStrategy();

            // At 90 degrees the arrow should run along +Y from (20,30).
            Insert(strategy, "Modelo 1 (5,00m)", "V <= 60 km/h", "20,30", "90");

            BlockReference block = Assert.Single(drawing.Blocks());
            Assert.Equal("Marcação", block.Name);
            Polyline outline = Assert.Single(drawing.Content<Polyline>(block));
            Assert.Single(drawing.Content<Hatch>(block));
            Assert.Equal(9, outline.NumberOfVertices);
            Assert.Equal(1.79, outline.Area, 6);
            Extents3d box = outline.GeometricExtents;
            // The box spans 5 m in y, from 30 to 35, and 1.1 m in x, from 19.7 to 20.8: the 5 m
            // model is turned to the 90 degree angle and sits over the picked x.
            Assert.Equal(new Point3d(19.7, 30, 0), box.MinPoint);
            Assert.Equal(new Point3d(20.8, 35, 0), box.MaxPoint);
            var properties = drawing.Properties(block);
            Assert.Equal("Seta Direcional à Direita", properties["01 - Tipo (MBST)"]);
            Assert.Equal(1.79, (double)properties["12 - Area (m2)"], 6);
            Assert.Equal(0.0, properties["10 - Comprimento (m)"]);
            Assert.Equal(new object[] { 20.0, 30.0, 20.0, 30.0 }, new[] { "05 - Coord X Inicial", "06 - Coord Y Inicial", "08 - Coord X Final", "09 - Coord Y Final" }.Select(k => properties[k]));
        }

        [Theory]
        [InlineData(typeof(RightTurnArrowStrategy))]
        [InlineData(typeof(LeftTurnArrowStrategy))]
        [InlineData(typeof(StraightRightArrowStrategy))]
        [InlineData(typeof(StraightLeftArrowStrategy))]
        [InlineData(typeof(RightReturnArrowStrategy))]
        [InlineData(typeof(LeftReturnArrowStrategy))]
        public void Arrow_ModelsAreFiveAndSevenAndAHalfMetresLongInTheSameProportions(System.Type type)
        {
            var drawing = new MarkingDrawing();
            var strategy = (IMarkingStrategy)System.Activator.CreateInstance(type);

            Insert(strategy, "Modelo 1 (5,00m)", "V <= 60 km/h", "0,0", "0");
            Insert(strategy, "Modelo 2 (7,50m)", "V <= 60 km/h", "100,0", "0");

            // Ordering by the left edge puts the model inserted at x = 0 first and the one at x =
            // 100 second.
            BlockReference[] blocks = drawing.Blocks().OrderBy(b => Extents(drawing.Content<Polyline>(b)).MinPoint.X).ToArray();
            Polyline[] small = drawing.Content<Polyline>(blocks[0]), large = drawing.Content<Polyline>(blocks[1]);
            Extents3d smallBox = Extents(small), largeBox = Extents(large);
            Assert.Equal(0, smallBox.MinPoint.X, 6);
            // At angle 0 the 5 m model spans x from 0 to 5, and the 7.5 m model spans 100 to
            // 107.5.
            Assert.Equal(5.0, smallBox.MaxPoint.X, 6);
            Assert.Equal(100, largeBox.MinPoint.X, 6);
            Assert.Equal(107.5, largeBox.MaxPoint.X, 6);
            double smallArea = (double)drawing.Properties(blocks[0])["12 - Area (m2)"];
            Assert.Equal(small.Sum(p => p.Area), smallArea, 6);
            // The lengths 7.5 / 5 give a linear scale of 1.5, so the area scales by 1.5² = 2.25.
            Assert.Equal(smallArea * 2.25, (double)drawing.Properties(blocks[1])["12 - Area (m2)"], 6);
        }

        [Fact]
        public void GoStraightArrow_HasTheFourLengthsItsWindowOffers()
        {
            var drawing = new MarkingDrawing();
            var strategy = new PolylineArrowStrategy();
            string[] models = { "Modelo 1 (5,00m)", "Modelo 2 (7,50m)", "Modelo 3 (1,25m)", "Modelo 4 (2,00m)" };
            // Each model sits 20 m further up in y, so sorting by MinPoint.Y restores the order of
            // the models.
            for (int i = 0; i < models.Length; i++) Insert(strategy, models[i], "V <= 60 km/h", $"0,{20 * i}", "0");

            double[] lengths = drawing.Blocks().Select(b => Extents(drawing.Content<Polyline>(b)))
                .OrderBy(box => box.MinPoint.Y).Select(box => box.MaxPoint.X - box.MinPoint.X).ToArray();
            // At angle 0 each length is the box's width in x, rounded to take off floating error.
            Assert.Equal(new[] { 5.0, 7.5, 1.25, 2.0 }, lengths.Select(l => System.Math.Round(l, 6)));
        }

        [Fact]
        public void YieldSymbol_SizeFollowsTheSpeedLimit()
        {
            var drawing = new MarkingDrawing();
            var strategy = new SipSymbolStrategy();

            Insert(strategy, "Modelo 1 (5,00m)", "V <= 60 km/h", "0,0", "0");
            Insert(strategy, "Modelo 1 (5,00m)", "V > 60 km/h", "0,50", "0");

            var sizes = drawing.Blocks().Select(b => Extents(drawing.Content<Polyline>(b)))
                .Select(box => (box.MaxPoint - box.MinPoint)).Select(d => (System.Math.Round(System.Math.Max(d.X, d.Y), 6), System.Math.Round(System.Math.Min(d.X, d.Y), 6)))
                .OrderBy(s => s).ToArray();
            // Both sizes keep a 3:1 ratio; 6.0 / 3.6 gives a scale of 5/3 between the two speed
            // limits.
            Assert.Equal(new[] { (3.6, 1.2), (6.0, 2.0) }, sizes);
        }
    }
}
