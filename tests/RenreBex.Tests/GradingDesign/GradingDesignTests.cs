/*
 * Checks pad grading from a pick through to volumes, preview entities and a committed surface,
 * with the services built the way the command builds them. PadOver lays a TIN named Terreno on a
 * 10 m grid around a 20 x 20 closed pad polyline and sets the pad's elevation. ViewModel wires one
 * Civil3DService into both the calculator and the view model, so elevation changes made through
 * the returned service reach the next calculation. Each test supplies the pad's handle as the
 * pick, then compares volumes with integrals worked out by hand, preview polylines picked out by
 * colour, or the result of a later command.
 */
using System;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services;
using GradingDesign.ViewModels;
using Xunit;

namespace RenreBex.Tests.GradingDesign
{
    /// <summary>
    /// The pad design behind the licence check and the palette: the services and the view model made
    /// as RENREBEX_GRADING_DESIGN makes them, on a 20 x 20 pad over a plane TIN.
    /// </summary>
    [Collection("Drawing")]
    public class GradingDesignTests
    {
        // Fill at 2 m over flat ground, 1V:2H: the pad prism, the slope along the 80 m edge, the
        // cone quarter at each corner: 20·20·2 + 80·∫(2 − d/2)dd + 2π·∫(2 − d/2)d dd over 0..4.
        private const double FillByHand = 800 + 320 + 2 * Math.PI * 16 / 3;

        /// <summary>
        /// The grid runs from -size to 20 + size in steps of 10 on both axes, so the default 60
        /// gives 15 × 15 = 225 vertices and size 10 gives 5 × 5 = 25. A smaller size shrinks the
        /// ground the slopes can reach. Multiples of 10 are exact in double, so the last value 20 +
        /// size is reached.
        /// </summary>
        private static (TestDrawing Drawing, Polyline Pad) PadOver(Func<double, double, double> ground, double padElevation, double size = 60)
        {
            var drawing = new TestDrawing();
            // The surface is committed before the pad is drawn and raised, so later calls find it
            // in the database.
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var tin = (TinSurface)tr.GetObject(TinSurface.Create(drawing.Database, "Terreno"), OpenMode.ForWrite);
                var points = new Point3dCollection();
                for (double x = -size; x <= 20 + size; x += 10)
                    for (double y = -size; y <= 20 + size; y += 10) points.Add(new Point3d(x, y, ground(x, y)));
                tin.AddVertices(points);
                tr.Commit();
            }
            // The closed pad has corners (0,0), (20,0), (20,20) and (0,20): area 400 and perimeter
            // 80, the figures the hand volumes use.
            Polyline pad = drawing.Pline(true, 0, 0, 20, 0, 20, 20, 0, 20);
            // The elevation is set through its own service instance, the same way the tests read
            // it back later.
            new Civil3DService().SetPolylineElevation(pad.ObjectId, padElevation);
            return (drawing, pad);
        }

        /// <summary>
        /// The out parameters return the same service objects the view model holds, so MoveEntityZ
        /// and GetPolylineElevation act on the state the commands use.
        /// </summary>
        private static GradingViewModel ViewModel(out Civil3DService civil3DService, out GradingCalculatorService calculatorService)
        {
            civil3DService = new Civil3DService();
            calculatorService = new GradingCalculatorService(civil3DService);
            return new GradingViewModel(civil3DService, calculatorService);
        }

        [Fact]
        public void PickingThePad_GradesToDaylight_DrawsThePreview_AndGivesTheVolumesWorkedOutByHand()
        {
            var (drawing, pad) = PadOver((x, y) => 0, 2);
            GradingViewModel viewModel = ViewModel(out Civil3DService civil, out _);

            // Run supplies the pad's handle as the answer to the pick the command asks for.
            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());

            Assert.Equal("Terreno", viewModel.SelectedSurface);
            // The computed fill must fall within 0.2 % of the integral, about 2.3 m³ of the
            // roughly 1153.5 m³ expected.
            Assert.Equal(FillByHand, viewModel.FillVolume, FillByHand * 0.002);
            Assert.Equal(0, viewModel.CutVolume);
            // Net is cut minus fill, so with no cut it is the negated fill.
            Assert.Equal(-viewModel.FillVolume, viewModel.NetVolume);
            Assert.Equal(400, viewModel.PadArea, 9);
            Assert.Equal(2, viewModel.PadMaxElevationDisplay);
            // The daylight line runs 4 m out from the pad, on the ground.
            Polyline3d daylight = drawing.All<Polyline3d>().Single(p => p.Color.ColorIndex == 2);
            Point3d[] points = Vertices(drawing, daylight);
            Assert.All(points, pt => Assert.Equal(4, DistanceToSquare(pt), 6));
            Assert.All(points, pt => Assert.Equal(0, pt.Z, 9));
            // The loop is closed by repeating its first vertex.
            Assert.Equal(points[0], points[points.Length - 1]);

            // Lowered 4 m under the ground with a 1:1 cut slope: 20·20·2 + 80·∫(2 − d)dd + 2π·∫(2 − d)d dd over 0..2.
            civil.MoveEntityZ(pad.ObjectId, -4);
            // 100 % gives the 1:1 cut slope that the hand figure below uses.
            viewModel.CutSlope = 100;
            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());

            // Pad 2 m under flat ground: prism 400 · 2 = 800; sides 80 · ∫(2 − d) over 0..2 = 80 ·
            // 2 = 160; corners 2π · (4 − 8/3) = 8π/3 ≈ 8.38.
            double cutByHand = 800 + 160 + 2 * Math.PI * 4 / 3;
            Assert.Equal(cutByHand, viewModel.CutVolume, cutByHand * 0.002);
            Assert.Equal(0, viewModel.FillVolume);
            // 2 − 4 = −2, reported as the pad's lowest elevation.
            Assert.Equal(-2, viewModel.PadMinElevationDisplay);
        }

        [Fact]
        public void BalanceVolumes_MovesThePadToWhereCutMatchesFill()
        {
            // Ground rising 1 m every 10 m: with equal slopes the pad balances at the ground's mean under it, 1 m.
            var (drawing, pad) = PadOver((x, y) => x / 10, 3);
            GradingViewModel viewModel = ViewModel(out Civil3DService civil, out _);
            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());
            // At 3 m the pad stands mostly in fill, so balancing has a real gap to close.
            Assert.True(viewModel.FillVolume > viewModel.CutVolume + 500);

            viewModel.BalanceVolumesCommand.Execute(null);

            // Polls for up to 60 s for the success status, so the check holds whether the command
            // finishes inside Execute or after it. On timeout the status text is the failure
            // message.
            Assert.True(SpinWait.SpinUntil(() => viewModel.StatusMessage.StartsWith("Sucesso"), 60000), viewModel.StatusMessage);
            Assert.InRange(Math.Abs(viewModel.CutVolume - viewModel.FillVolume), 0, 1);
            Assert.True(viewModel.CutVolume > 100);
            // Equal to 1 at one decimal place: the mean of ground rising from z 0 at x 0 to z 2 at
            // x 20.
            Assert.Equal(1, civil.GetPolylineElevation(pad.ObjectId), 1);
        }

        [Fact]
        public void CommitSurface_MakesAPlatoTinOfThePadAndItsSlopes()
        {
            var (drawing, pad) = PadOver((x, y) => 0, 2);
            GradingViewModel viewModel = ViewModel(out _, out _);
            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());

            viewModel.CommitSurfaceCommand.Execute(null);

            // The committed surface is the only one not named Terreno.
            TinSurface plato = drawing.All<TinSurface>().Single(s => s.Name != "Terreno");
            // The name is Plato_ followed by exactly six digits.
            Assert.Matches(@"^Plato_\d{6}$", plato.Name);
            Assert.Contains(plato.Name, viewModel.StatusMessage);
            // Worked points at 1V:2H: the pad centre is at 2; 2 m east of the east edge the slope
            // falls 1 m, to 1; 1 m south it falls 0.5, to 1.5. 6 m east lies past the 4 m daylight
            // and outside the surface, so that lookup throws.
            Assert.Equal(2, plato.FindElevationAtXY(10, 10), 9);
            Assert.Equal(1, plato.FindElevationAtXY(22, 10), 9);
            Assert.Equal(1.5, plato.FindElevationAtXY(10, -1), 9);
            Assert.ThrowsAny<System.Exception>(() => plato.FindElevationAtXY(26, 10));

            // A calculation that fails is shown, not thrown out of the button.
            viewModel.SelectedSurface = "Sem superfície";
            viewModel.CommitSurfaceCommand.Execute(null);
            Assert.StartsWith("Erro ao gerar", viewModel.StatusMessage);
        }

        [Fact]
        public void SelectRegion_GradesOnlyBetweenThePicks_AndReplacesThePreview()
        {
            var (drawing, pad) = PadOver((x, y) => 0, 2);
            GradingViewModel viewModel = ViewModel(out _, out _);
            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());

            // Two picks south of the pad that project onto the south edge at 4 and 16 m from
            // (0,0).
            drawing.Run(() => viewModel.SelectRegionCommand.Execute(null), "4,-1", "16,-3");

            Assert.Equal(4, viewModel.StartDistance, 9);
            Assert.Equal(16, viewModel.EndDistance, 9);
            // The pad, and the slope along 12 m of the south edge only.
            Assert.Equal(800 + 48, viewModel.FillVolume, 9);
            Polyline3d[] preview = drawing.All<Polyline3d>();
            Polyline3d[] ribs = preview.Where(p => p.Color.ColorIndex == 3).ToArray();
            // Seven fill ribs (colour 3), each starting on the south edge at y 0.
            Assert.Equal(7, ribs.Length);
            Assert.All(ribs, rib => Assert.Equal(0, Vertices(drawing, rib)[0].Y, 9));
            // The colour 4 polyline is the chosen stretch of the base, 4 to 16 along the edge at
            // the pad's elevation of 2.
            Assert.Equal(new[] { new Point3d(4, 0, 2), new Point3d(16, 0, 2) }, Vertices(drawing, preview.Single(p => p.Color.ColorIndex == 4)));
            // Only two polylines exist besides the ribs, so the preview from the first pick was
            // removed rather than kept beside the new one.
            Assert.Equal(ribs.Length + 2, preview.Length);
        }

        [Fact]
        public void Benches_BreakTheSlopeAfterEachMaxHeight_WithTheCrossSlopeShown()
        {
            // The pad sits 6 m under flat ground, so the 1:1 cut face is higher than one bench
            // height.
            var (drawing, pad) = PadOver((x, y) => 0, -6);
            GradingViewModel viewModel = ViewModel(out _, out _);
            viewModel.CutSlope = 100;
            viewModel.UseCutBenches = true;

            drawing.Run(() => viewModel.SelectBaseCommand.Execute(null), pad.Handle.ToString());

            // Up 4 m on the face, a 2 m bench falling 2 % (the palette's -2) back to the slope, up the last 2.04 m.
            Polyline3d[] preview = drawing.All<Polyline3d>();
            // The cut rib (colour 1) that starts at the middle of the south edge.
            Point3d[] rib = preview.Where(p => p.Color.ColorIndex == 1).Select(p => Vertices(drawing, p)).First(v => v[0] == new Point3d(10, 0, -6));
            // Traced along -Y: up 4 m at 1:1 to offset 4, z −2; the 2 m bench falls 2 % of 2 =
            // 0.04, to z −2.04 at offset 6; the remaining 2.04 m at 1:1 ends on the ground at
            // offset 8.04, z 0.
            Assert.Equal(new[] { 0, 4, 6, 8.04 }, rib.Select(pt => Math.Round(-pt.Y, 9)));
            Assert.Equal(new[] { -6, -2, -2.04, 0 }, rib.Select(pt => Math.Round(pt.Z, 9)));
            Polyline3d[] benchEdges = preview.Where(p => p.Color.ColorIndex == 6).ToArray();
            // Two bench-edge polylines (colour 6); the first lies 4 m out from the pad all round.
            Assert.Equal(2, benchEdges.Length);
            Assert.All(Vertices(drawing, benchEdges[0]), pt => Assert.Equal(4, DistanceToSquare(pt), 6));
        }

        [Fact]
        public void APadWhoseSlopesLeaveTheSurface_HasNoDaylightAndNoRibs()
        {
            // With size 10 the TIN reaches only 10 m past the pad, while the pad sits 100 m under
            // the ground, so the slopes end without meeting it.
            var (drawing, pad) = PadOver((x, y) => 0, -100, size: 10);

            // Calls the calculator directly, without the view model, to read the raw result.
            GradingResult result = new GradingCalculatorService(new Civil3DService()).CalculateGrading(new GradingParameters { BasePolylineId = pad.ObjectId, TargetSurfaceName = "Terreno" });

            Assert.Empty(result.DaylightLine);
            Assert.Empty(result.CutLines);
            Assert.Empty(result.FillLines);
            // The base region is the closed square: four corners plus the first one repeated.
            Assert.Equal(5, result.BaseRegionLine.Count);
            // The pad prism alone is 400 · 100, so the cut must exceed it.
            Assert.True(result.CutVolume > 400 * 100);
        }

        /// <summary>
        /// Plan distance from a point to the pad square [0,20] × [0,20], zero inside it. For
        /// example, (24,10) gives 4 and (23,−4) gives √(3² + 4²) = 5.
        /// </summary>
        private static double DistanceToSquare(Point3d pt)
        {
            double dx = Math.Max(Math.Max(-pt.X, pt.X - 20), 0), dy = Math.Max(Math.Max(-pt.Y, pt.Y - 20), 0);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Point3d[] Vertices(TestDrawing drawing, Polyline3d polyline)
        {
            // The transaction only reads, so it is disposed without a commit.
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
                return polyline.Cast<ObjectId>().Select(id => ((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position).ToArray();
        }
    }
}
