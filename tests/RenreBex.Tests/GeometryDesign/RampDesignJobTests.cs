using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GeometryDesign.Services;
using GeometryDesign.Services.Builders;
using GeometryDesign.Services.Geometry.Builders;
using GeometryDesign.ViewModels;
using Xunit;

namespace RenreBex.Tests.GeometryDesign
{
    /// <summary>RENREBEX_RAMP_DESIGN behind its licence check and palette: the view model on the services the command builds.</summary>
    [Collection("Drawing")]
    public class RampDesignJobTests
    {
        [Fact]
        public void RampDesign_PicksThePit_DrawsTheRampAndBuildsItsSurface()
        {
            var drawing = new TestDrawing();
            var pit = RampDesignTests.SquarePit(drawing, 100);
            var viewModel = new MainViewModel(new Civil3DService(), new GeometryDesignService(new CurvePreparationService(),
                new PitRampCoreCalculator(), new LaneCalculator(), new GeometrySanitizerService(), new SurfaceBuilder()));

            // The three picks take the prompt answers in this order: the base polyline's handle,
            // the target's handle, then the ramp vertex point.
            drawing.Run(() =>
            {
                viewModel.SelectBaseCommand.Execute(null);
                viewModel.SelectTargetCommand.Execute(null);
                viewModel.SelectVertexCommand.Execute(null);
            }, pit.BasePolylineId.Handle.ToString(), pit.TargetPolylineId.Handle.ToString(), "1100,1000");

            // A 10 % grade over 150 m of plan length gives the 15 m rise checked below (150 × 0.10
            // = 15).
            Assert.Equal(10.0, viewModel.RampSlopePercent, 6);
            Assert.Equal(150.0, viewModel.RampLength2D, 6);
            // The 3D length is the hypotenuse of 150 m run and 15 m rise: √22725 ≈ 150.75 m.
            Assert.Equal(Math.Sqrt(150 * 150 + 15 * 15), viewModel.RampLength3D, 6);
            Assert.Equal(15.0, viewModel.DeltaZ, 6);
            Polyline3d[] outlines = drawing.All<Polyline3d>();
            Assert.Equal(4, outlines.Length);
            Assert.All(outlines, outline => Assert.True(outline.Closed));
            // Each of the four closed outlines carries its own colour, 3 to 6, in drawing order.
            Assert.Equal(new[] { 3, 4, 5, 6 }, outlines.Select(o => (int)o.ColorIndex));

            // A change redraws the ramp in place of the previous one.
            viewModel.Width = 8;
            Assert.Equal(4, drawing.All<Polyline3d>().Length);

            viewModel.GenerateSurfaceCommand.Execute(null);

            TinSurface surface = drawing.All<TinSurface>().Single();
            Assert.StartsWith("Rampa_", surface.Name);
            // Halfway up, in the middle of the 8 m road: 75 m along at 10%.
            Vector2d along = new Vector2d(1, 0).RotateBy(Math.Asin(0.2)), across = along.GetPerpendicularVector();
            Point2d middle = new Point2d(1100, 1000) + along * 75 + across * 4;
            // 75 m along at 10 % gives 75 × 0.10 = 7.5 m.
            Assert.Equal(7.5, surface.FindElevationAtXY(middle.X, middle.Y), 6);
            // A point off the ramp surface has no elevation, so the lookup throws.
            Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() => surface.FindElevationAtXY(1150, 1150));
        }
    }
}
