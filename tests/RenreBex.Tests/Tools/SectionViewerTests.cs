/*
 * Checks SectionViewerViewModel against Civil drawings built with CivilDrawing. On construction
 * the view model lists alignments, picks the first alignment and its sample line groups, lists
 * their section views in station order and zooms the editor to the selected view. Its Next and
 * Previous commands move through that list. A last test reads the add-in assembly's attributes by
 * reflection to confirm the host can find the section viewer and visibility commands.
 */
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.SectionViewer.UI;
using Xunit;

namespace RenreBex.Tests.Tools
{
    [Collection("Drawing")]
    public class SectionViewerTests
    {
        /// <summary>
        /// Projects the items to their names so lists can be compared in order.
        /// </summary>
        private static string[] Names(System.Collections.Generic.IEnumerable<RenreBex.Tools.SectionViewer.Models.CivilItemModel> items) =>
            items.Select(i => i.Name).ToArray();

        /// <summary>
        /// For a view with its corner at (minX, minY), the zoom must center on (minX + 30, minY +
        /// 15), with width 60 + 2 × 10 = 80 and height 30 + 2 × 10 = 50.
        /// </summary>
        private static void AssertZoomedTo(CivilDrawing drawing, double minX, double minY)
        {
            // A 60 x 30 view with 10 units of margin on each side.
            ViewTableRecord view = drawing.Document.Editor.CurrentView;
            Assert.Equal(minX + 30, view.CenterPoint.X, 9);
            Assert.Equal(minY + 15, view.CenterPoint.Y, 9);
            Assert.Equal(80, view.Width, 9);
            Assert.Equal(50, view.Height, 9);
        }

        [Fact]
        public void BrowsesAlignmentGroupsAndSectionViewsZoomingToEach()
        {
            var drawing = new CivilDrawing();
            ObjectId axis = drawing.Add(new Alignment { Name = "Eixo 1" });
            drawing.Add(new Alignment { Name = "Eixo 2" });
            ObjectId group = drawing.Add(new SampleLineGroup { Name = "SLG-1", ParentAlignmentId = axis });
            ObjectId first = drawing.Add(new SampleLine { GroupId = group });
            ObjectId second = drawing.Add(new SampleLine { GroupId = group });
            // The section views are added out of order and on two sample lines, and the list must
            // still come out sorted.
            drawing.SectionView(second, "0+020", 100, 0);
            drawing.SectionView(first, "0+000", 0, 0);
            drawing.SectionView(second, "0+040", 200, 0);

            var viewModel = new SectionViewerViewModel();

            Assert.Equal(new[] { "Eixo 1", "Eixo 2" }, Names(viewModel.Alignments));
            Assert.Equal(new[] { "SLG-1" }, Names(viewModel.SampleLineGroups));
            Assert.Equal(new[] { "0+000", "0+020", "0+040" }, Names(viewModel.SectionViews));
            // The first view is selected and zoomed to on construction, and Previous is disabled
            // at the start.
            Assert.Equal("0+000", viewModel.SelectedSectionView.Name);
            AssertZoomedTo(drawing, 0, 0);
            Assert.False(viewModel.PreviousCommand.CanExecute(null));

            viewModel.NextCommand.Execute(null);
            viewModel.NextCommand.Execute(null);
            Assert.Equal("0+040", viewModel.SelectedSectionView.Name);
            AssertZoomedTo(drawing, 200, 0);
            // At the last view Next is disabled; the list does not wrap.
            Assert.False(viewModel.NextCommand.CanExecute(null));

            viewModel.PreviousCommand.Execute(null);
            Assert.Equal("0+020", viewModel.SelectedSectionView.Name);
            AssertZoomedTo(drawing, 100, 0);
        }

        /// <summary>Section views are browsed in station order by the numbers in their names, so "Estaca 10" comes after "Estaca 2".</summary>
        [Fact]
        public void SectionViews_FollowTheNumberInTheirNames_WhenItsDigitCountDiffers()
        {
            var drawing = new CivilDrawing();
            ObjectId group = drawing.Add(new SampleLineGroup { Name = "SLG-1", ParentAlignmentId = drawing.Add(new Alignment { Name = "Eixo 1" }) });
            ObjectId line = drawing.Add(new SampleLine { GroupId = group });
            drawing.SectionView(line, "Estaca 10", 200, 0);
            drawing.SectionView(line, "Estaca 2", 100, 0);

            var viewModel = new SectionViewerViewModel();
            viewModel.NextCommand.Execute(null);

            // Plain string order would put Estaca 10 before Estaca 2; reaching Estaca 10 by Next
            // from Estaca 2 shows the numbers are compared as numbers.
            Assert.Equal("Estaca 10", viewModel.SelectedSectionView.Name);
            AssertZoomedTo(drawing, 200, 0);
        }

        [Fact]
        public void AnAlignmentWithoutGroupsOrAnEmptyDrawingLeavesNothingToBrowseOrZoom()
        {
            var drawing = new CivilDrawing();
            ObjectId axis = drawing.Add(new Alignment { Name = "Eixo 1" });
            drawing.Add(new Alignment { Name = "Eixo 2" });
            ObjectId group = drawing.Add(new SampleLineGroup { Name = "SLG-1", ParentAlignmentId = axis });
            drawing.SectionView(drawing.Add(new SampleLine { GroupId = group }), "0+000", 0, 0);
            drawing.SectionView(drawing.Add(new SampleLine { GroupId = group }), "0+020", 100, 0);
            var viewModel = new SectionViewerViewModel();

            // Selecting the second alignment, which has no groups, empties both lists and disables
            // both commands.
            viewModel.SelectedAlignment = viewModel.Alignments[1];

            Assert.Empty(viewModel.SampleLineGroups);
            Assert.Empty(viewModel.SectionViews);
            Assert.False(viewModel.NextCommand.CanExecute(null));
            Assert.False(viewModel.PreviousCommand.CanExecute(null));
            // The view stays where the first selection put it, because choosing an empty alignment
            // does not zoom.
            AssertZoomedTo(drawing, 0, 0);

            var empty = new CivilDrawing();
            ViewTableRecord before = empty.Document.Editor.CurrentView;
            viewModel = new SectionViewerViewModel();
            Assert.Empty(viewModel.Alignments);
            Assert.Null(viewModel.SelectedAlignment);
            Assert.Empty(viewModel.SectionViews);
            // With no alignments nothing is selected, and the current view object is left
            // unchanged.
            Assert.Same(before, empty.Document.Editor.CurrentView);
        }

        [Fact]
        public void TheHostFindsTheSectionViewerAndVisibilityCommands()
        {
            // AutoCAD looks only in the [assembly: CommandClass] types when the assembly names any.
            // The command classes hold WPF windows, so they are reached by name here.
            Assembly addIn = typeof(SectionViewerViewModel).Assembly;
            var named = addIn.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type.FullName).ToArray();
            foreach (var (type, command) in new[] { ("RenreBex.Commands.SectionViewerCommand", "RENREBEX_SECTIONVIEWER"),
                ("RenreBex.Tools.VisibilityManager.VisibilityCommand", "RENREBEX_VISIBILITY") })
            {
                // If the assembly lists no command classes, every type is searched and this check
                // passes; otherwise the command type must be listed.
                Assert.True(named.Length == 0 || named.Contains(type), type);
                // GetType with true throws when the type name is not found, so a renamed class
                // fails here.
                Assert.Contains(addIn.GetType(type, true).GetMethods().SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>()),
                    a => a.GlobalName == command);
            }
        }
    }
}
