using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services;
using GeometryDesign.Services.Builders;
using GeometryDesign.Services.Geometry.Builders;
using Xunit;

namespace RenreBex.Tests.GeometryDesign
{
    /// <summary>
    /// The rules of the ramp pipeline as RENREBEX_RAMP_DESIGN builds it, on a pit: a closed 300 m square floor
    /// at Z 0 with its corner at (1000,1000), and the bench 30 m inside it at Z 15. With the default
    /// 10% grade on a 2:1 side slope the ramp moves 0.2 m inwards per metre, so it meets the bench
    /// after 150 m.
    /// </summary>
    [Collection("Drawing")]
    public class RampDesignTests
    {
        private const double X0 = 1000, Y0 = 1000;

        private static RampParameters Pit(TestDrawing drawing, double startX, params double[] floorXY)
        {
            Polyline floor = drawing.Pline(true, floorXY.Select((v, i) => v + (i % 2 == 0 ? X0 : Y0)).ToArray());
            var bench = new Polyline { Closed = true, Elevation = 15 };
            double[] benchXY = { 30, 30, 270, 30, 270, 270, 30, 270 };
            for (int i = 0; i < 4; i++) bench.AddVertexAt(i, new Point2d(X0 + benchXY[2 * i], Y0 + benchXY[2 * i + 1]), 0, 0, 0);
            drawing.Add(bench);
            return new RampParameters { BasePolylineId = floor.ObjectId, TargetPolylineId = bench.ObjectId, StartVertex = new Point3d(X0 + startX, Y0, 0) };
        }

        internal static RampParameters SquarePit(TestDrawing drawing, double startX) => Pit(drawing, startX, 0, 0, 300, 0, 300, 300, 0, 300);

        private static GeometryResult Calculate(RampParameters parameters) =>
            new GeometryDesignService(new CurvePreparationService(), new PitRampCoreCalculator(), new LaneCalculator(),
                new GeometrySanitizerService(), new SurfaceBuilder()).CalculateRamp(parameters);

        private static void AssertNear(double x, double y, double z, Point3d actual)
        {
            Assert.True(actual.DistanceTo(new Point3d(X0 + x, Y0 + y, z)) < 1e-6, $"expected ({X0 + x},{Y0 + y},{z}), got {actual}");
        }

        private static bool InsidePit(Point3d p) => p.X > X0 - 1e-6 && p.X < X0 + 300 + 1e-6 && p.Y > Y0 - 1e-6 && p.Y < Y0 + 300 + 1e-6;

        [Fact]
        public void Lanes_RunAlongTheFloorBeforeTheStart_TheTaperWideningToTheRampWidth()
        {
            var drawing = new TestDrawing();

            GeometryResult result = Calculate(SquarePit(drawing, 100));

            // Lane L: the last 30 m before the start at full width (5 m); lane T: the 50 m before
            // it, from no width to full width.
            Point3dCollection laneL = result.RampBreaklines[2], laneT = result.RampBreaklines[3];
            Assert.Equal(4, laneL.Count);
            AssertNear(70, 0, 0, laneL[0]);
            AssertNear(100, 0, 0, laneL[1]);
            AssertNear(100, 5, 0, laneL[2]);
            AssertNear(70, 5, 0, laneL[3]);
            Assert.Equal(4, laneT.Count);
            AssertNear(20, 0, 0, laneT[0]);
            AssertNear(70, 0, 0, laneT[1]);
            AssertNear(70, 5, 0, laneT[2]);
            AssertNear(20, 0, 0, laneT[3]);
        }

        [Fact]
        public void Fillet_StaysOnTheRamp_NotAroundTheDrawingOrigin()
        {
            var drawing = new TestDrawing();
            RampParameters parameters = SquarePit(drawing, 100);
            Assert.True(parameters.FilletRadius > 0.01);

            GeometryResult result = Calculate(parameters);

            Assert.All(result.Boundary, p => Assert.True(InsidePit(p), "boundary point " + p));
            Assert.All(result.RampBreaklines[1], p => Assert.True(InsidePit(p), "pit slope point " + p));
        }

        [Fact]
        public void FloorDrawnFromTheCornerAhead_GivesTheRampOfAFloorDrawnFromAnotherCorner()
        {
            var drawing = new TestDrawing();

            // The floor's first vertex is the corner at (300,0) the ramp walks towards.
            GeometryResult result = Calculate(Pit(drawing, 100, 300, 0, 300, 300, 0, 300, 0, 0));

            Assert.Equal(10.0, result.RampSlopePercent, 6);
            Assert.Equal(150.0, result.RampLength2D, 6);
        }

        [Fact]
        public void InvertedDirection_TurningTheFloorsFirstCorner_FollowsTheEdgeBeforeIt()
        {
            var drawing = new TestDrawing();
            RampParameters parameters = SquarePit(drawing, 100);
            parameters.InvertDirection = true;
            parameters.InvertSide = true;

            // Walking back from x 100 the ramp turns the corner at (0,0) and climbs along the west side.
            GeometryResult result = Calculate(parameters);

            Assert.Equal(10.0, result.RampSlopePercent, 6);
            Assert.Equal(150.0, result.RampLength2D, 6);
        }

        [Fact]
        public void FilletRadius_RoundsTheCornerWhereLaneLMeetsTheRampsOuterEdge()
        {
            var drawing = new TestDrawing();
            RampParameters parameters = SquarePit(drawing, 100);
            parameters.FilletRadius = 0;
            GeometryResult sharp = Calculate(parameters);
            parameters.FilletRadius = 15;
            GeometryResult round = Calculate(parameters);

            // At radius 0 the pit slope's outline is its inner edge, end and outer edge (4 + 1 + 4
            // points) and the boundary keeps the corner at (100,5); above 0 an arc takes its place.
            Predicate<Point3d> atCorner = p => p.DistanceTo(new Point3d(X0 + 100, Y0 + 5, 0)) < 1e-6;
            Assert.Equal(9, sharp.RampBreaklines[1].Count);
            Assert.Contains(sharp.Boundary, atCorner);
            Assert.DoesNotContain(round.RampBreaklines[1], atCorner);
            Assert.DoesNotContain(round.Boundary, atCorner);
            Point3d[] arc = round.Boundary.Except(sharp.Boundary).ToArray();
            Assert.True(arc.Length > 2);
            Assert.Equal(arc, round.RampBreaklines[1].Except(sharp.RampBreaklines[1]));
        }

        [Fact]
        public void InvertedDirection_OnAClosedFloor_KeepsItsCornersPastTheSeam()
        {
            var drawing = new TestDrawing();
            // The floor's first vertex is halfway along its south side: walking back from x 200,
            // the ramp passes that seam and the floor's later vertices are on its second lap.
            RampParameters parameters = Pit(drawing, 200, 150, 0, 300, 0, 300, 300, 0, 300, 0, 0);
            parameters.InvertDirection = true;
            parameters.InvertSide = true;

            GeometryResult result = Calculate(parameters);

            Assert.Equal(150.0, result.RampLength2D, 6);
            Point3dCollection ramp = result.RampBreaklines[0];
            AssertNear(200 - 150 * Math.Sqrt(1 - 0.04), 30, 15, ramp.OrderByDescending(p => p.Z).First());
            Assert.All(result.Boundary, p => Assert.True(InsidePit(p), "boundary point " + p));
        }

        /// <summary>A lane on the polyline's right turns a corner mitred, a full width from both legs.</summary>
        [Fact]
        public void LaneOnTheRightSide_TurningACorner_KeepsTheFullWidthFromBothLegs()
        {
            var drawing = new TestDrawing();
            // Drawn clockwise, the floor has the pit on its right; lane L, the 30 m before the start
            // at x 280, comes down the east side and turns the corner at (300,0).
            RampParameters parameters = Pit(drawing, 280, 0, 0, 0, 300, 300, 300, 300, 0);
            parameters.InvertSide = true;

            GeometryResult result = Calculate(parameters);

            // Lane L: its inner edge (300,10), (300,0), (280,0), then back along its outer edge, whose
            // corner point lies 5 m (the width) inside both legs, 5·√2 from the vertex.
            Point3dCollection laneL = result.RampBreaklines[2];
            AssertNear(300, 0, 0, laneL[1]);
            AssertNear(295, 5, 0, laneL[4]);
        }
    }
}
