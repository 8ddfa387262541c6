using System.Linq;
using Autodesk.AutoCAD.Geometry;
using FenlaTix.Settings;
using Xunit;
using static RenreBex.Tests.FenlaTix.PointsDrawing;

namespace RenreBex.Tests.FenlaTix
{
    /// <summary>RENREBEX_FENLATIX: the palette's view model on CadPointService, behind the licence prompt and the WPF view.</summary>
    [Collection("Drawing")]
    public class ConnectPointsTests
    {
        [Fact]
        public void Palette_SelectsPointsByDescription_AndJoinsTheCheckedOnesByProximity()
        {
            // Triples again: four MURO/N points numbered 1–4 in the order given, then PV as 5.
            // Point 2 (2,0,0) is entered before point 3 (1,0,0).
            var d = new PointsDrawing().Points("MURO/N", 0, 0, 0, 2, 0, 0, 1, 0, 0, 3, 0, 1).Points("PV", 9, 9, 0);

            d.Select();
            Assert.Equal(new[] { "MURO/N", "PV" }, d.ViewModel.Groups.Select(g => g.Description));
            Assert.Equal(new[] { 1, 2, 3, 4 }, d.ViewModel.Groups[0].Points.Select(p => p.PointNumber));
            // Nothing is checked yet, so connecting is disabled.
            Assert.False(d.ViewModel.ConnectCheckedCommand.CanExecute(null));

            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            d.ViewModel.ConnectCheckedCommand.Execute(null);

            var line = Assert.Single(d.Lines());
            Assert.Equal("MURO_N", line.Layer);
            // Proximity ignores numbering. The walk goes 1→3→2→4 by distance, and the layer
            // sanitises "/" as in the COGO tools.
            Assert.Equal(P(0, 0, 0, 1, 0, 0, 2, 0, 0, 3, 0, 1), line.Vertices);
        }

        [Fact]
        public void SelectingNothing_LeavesAnEmptyTree()
        {
            var d = new PointsDrawing().Points("PV", 0, 0, 0);
            // With no answer queued, the selection is empty. Selecting again must stay possible.
            d.Drawing.Run(() => d.ViewModel.SelectPointsCommand.Execute(null));
            Assert.Empty(d.ViewModel.Groups);
            Assert.True(d.ViewModel.SelectPointsCommand.CanExecute(null));
        }

        [Fact]
        public void Proximity_BreaksTheLineWhereTheJumpIsFarLongerThanTheSpacing()
        {
            // Seven points. Item(7) is (3,0,0), the last one entered.
            var d = new PointsDrawing().Points("BORDO", 0, 0, 0, 1, 0, 0, 2, 0, 0, 20, 0, 0, 21, 0, 0, 22, 0, 0, 3, 0, 0);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            // From (3,0,0) the walk steps by 1 down to (0,0,0). The jump of 20 to (20,0,0) dwarfs
            // that spacing and starts a second line.
            d.Item(7).IsStart = true;

            d.ViewModel.ConnectCheckedCommand.Execute(null);

            Assert.Equal(new[] { P(3, 0, 0, 2, 0, 0, 1, 0, 0, 0, 0, 0), P(20, 0, 0, 21, 0, 0, 22, 0, 0) }, d.Lines().Select(l => l.Vertices));
        }

        [Fact]
        public void Proximity_TakesItsMaximumJumpFromTheAlgorithmSettings()
        {
            var d = new PointsDrawing().Points("BORDO", 0, 0, 0, 1, 0, 0, 2, 0, 0, 20, 0, 0);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            // The factor is a shared default. It is restored in finally so other tests in the
            // collection see the stock value.
            double kept = Algorithms.Default.Nearest_PairMaxFactor;
            Algorithms.Default.Nearest_PairMaxFactor = 50;
            try { d.ViewModel.ConnectCheckedCommand.Execute(null); }
            finally { Algorithms.Default.Nearest_PairMaxFactor = kept; }

            // With a factor of 50, the jump of 18 from (2,0,0) against a spacing of 1 is kept, so
            // one line.
            Assert.Equal(P(0, 0, 0, 1, 0, 0, 2, 0, 0, 20, 0, 0), Assert.Single(d.Lines()).Vertices);
        }

        [Fact]
        public void AlgorithmSettings_OutOfRange_CannotBeSaved()
        {
            var settings = new AlgorithmsSettingsViewModel();
            bool closed = false;
            settings.RequestCloseAfterSave += () => closed = true;

            settings.StairsTolZ = 0;
            settings.SaveCommand.Execute(null);

            // A zero tolerance is rejected with this message. Save stays disabled and the close
            // request is not raised.
            Assert.Equal("TolZ deve ser > 0", settings[nameof(settings.StairsTolZ)]);
            Assert.False(settings.SaveCommand.CanExecute(null));
            Assert.False(closed);
            // The failed save leaves the stored default untouched.
            Assert.Equal(0.1, Algorithms.Default.Stairs_TolZ);
            // Only validation runs here. Save is never executed, so the shared default stays 0.1.
            settings.StairsTolZ = 10000;
            Assert.True(settings.SaveCommand.CanExecute(null));
        }

        [Fact]
        public void TwoStarts_DrawTwoPolylinesSideBySide()
        {
            // Two rows entered zig-zag: 1 (0,0), 2 (0,5), 3 (1,5), 4 (1,0), and so on to 8 (3,0).
            var d = new PointsDrawing().Points("MEIO_FIO", 0, 0, 0, 0, 5, 0, 1, 5, 0, 1, 0, 0, 2, 0, 0, 2, 5, 0, 3, 5, 0, 3, 0, 0);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            // Starts at 1 and 2 give one line per row. Each line follows its own row, not the
            // entry order.
            d.Item(1).IsStart = true;
            d.Item(2).IsStart = true;

            d.ViewModel.ConnectCheckedCommand.Execute(null);

            Assert.Equal(new[] { P(0, 0, 0, 1, 0, 0, 2, 0, 0, 3, 0, 0), P(0, 5, 0, 1, 5, 0, 2, 5, 0, 3, 5, 0) }, d.Lines().Select(l => l.Vertices));
        }

        [Fact]
        public void ByNumber_FollowsThePointNumbers_AndSkipsUncheckedPoints()
        {
            // 1 (0,0), 2 (5,5), 3 (1,0), 4 (6,6). Numbering, not distance, sets the path.
            var d = new PointsDrawing().Points("CERCA", 0, 0, 0, 5, 5, 0, 1, 0, 0, 6, 6, 0);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            d.Item(4).IsChecked = false;
            // A group with checked and unchecked points reports null, the mixed state.
            Assert.Null(d.ViewModel.Groups[0].IsAllChecked);

            d.ViewModel.ConnectByNumberCommand.Execute(null);

            // Point 4 is unchecked, so the line stops after point 3.
            Assert.Equal(P(0, 0, 0, 5, 5, 0, 1, 0, 0), Assert.Single(d.Lines()).Vertices);
        }

        [Fact]
        public void Pairs_JoinClosestPointsTwoByTwo_AndLeaveAFarPointAlone()
        {
            // Nearest pairs are 1–3 (distance 1) and 2–5 (distance 1.2). Point 4 at (20,20) pairs
            // with nothing.
            var d = new PointsDrawing().Points("POSTE", 0, 0, 0, 5, 0, 0, 0, 1, 0, 20, 20, 0, 5, 1.2, 0);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);

            d.ViewModel.ConnectPairsCommand.Execute(null);

            Assert.Equal(new[] { P(0, 0, 0, 0, 1, 0), P(5, 0, 0, 5, 1.2, 0) }, d.Lines().Select(l => l.Vertices));
        }

        [Fact]
        public void Stairs_DrawTheTwoRailsAndARungAtEachStep()
        {
            var d = new PointsDrawing();
            // Each step adds a left point at y 0 and a right point at y 1.2, 0.3 forward and 0.17
            // up. Points 1 and 2 are the first step's ends.
            for (int i = 0; i < 4; i++) d.Points("ESCADA", i * 0.3, 0, i * 0.17, i * 0.3, 1.2, i * 0.17);
            d.Select();
            d.ViewModel.CheckAllGroupsCommand.Execute(null);
            d.Item(1).IsStart = true;
            d.Item(2).IsStart = true;

            d.ViewModel.ConnectStairsCommand.Execute(null);

            var lines = d.Lines().Select(l => l.Vertices).ToArray();
            // Two rails plus one rung per step: 2 + 4.
            Assert.Equal(6, lines.Length);
            // Rounded because 3 × 0.3 is 0.8999999999999999 in double.
            Assert.Equal(new[] { 0, 0.3, 0.6, 0.9 }, lines[0].Select(p => System.Math.Round(p.X, 6)));
            Assert.All(lines[0], p => Assert.Equal(0, p.Y));
            Assert.All(lines[1], p => Assert.Equal(1.2, p.Y));
            // Each rung joins the two ends of one step, at the same height.
            Assert.All(lines.Skip(2), rung => Assert.Equal(rung[0].Z, rung[1].Z));
        }

        [Fact]
        public void Stairs_WithOneStart_DrawNothing()
        {
            var d = new PointsDrawing().Points("ESCADA", 0, 0, 0, 0.3, 0, 0.17, 0, 1.2, 0);
            d.Select();
            // Stairs need two starts, so this single start must draw nothing.
            d.Item(1).IsStart = true;
            d.Item(2).IsChecked = true;
            // Marking a start also checks the point.
            Assert.True(d.Item(1).IsChecked);

            d.ViewModel.ConnectStairsCommand.Execute(null);

            Assert.Empty(d.Lines());
        }
    }
}
