/*
 * Tests for the visibility tree: each test fills a CivilDrawing with Civil objects, then builds a
 * VisibilityViewModel. The tree shows one node per category, each with named child nodes. The
 * first test checks the names and starting states of those nodes. The second sets IsVisible on
 * nodes and reads each entity's Visible flag back from the drawing.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.VisibilityManager.Models;
using RenreBex.Tools.VisibilityManager.UI;
using Xunit;

namespace RenreBex.Tests.Tools
{
    /// <summary>
    /// xUnit runs tests that share the "Drawing" collection one after another, never in parallel.
    /// </summary>
    [Collection("Drawing")]
    public class VisibilityTests
    {
        /// <summary>
        /// Single throws when no node or more than one node matches, so a missing or duplicated
        /// name fails the test. A null name returns the category node itself.
        /// </summary>
        private static VisibilityNode Node(VisibilityViewModel viewModel, string category, string name = null)
        {
            VisibilityNode node = viewModel.TreeNodes.Single(n => n.Name == category);
            return name == null ? node : node.Children.Single(n => n.Name == name);
        }

        [Fact]
        public void TheTreeListsTheCivilObjectsByCategory()
        {
            var drawing = new CivilDrawing();
            drawing.PointGroup("Marcos", 1);
            drawing.Add(new Surface { Name = "TN", Visible = false });
            ObjectId axis = drawing.Add(new Alignment { Name = "Eixo" });
            drawing.Add(new ProfileView { Name = "PV Eixo", AlignmentId = axis });
            ObjectId group = drawing.Add(new SampleLineGroup { Name = "SLG", ParentAlignmentId = axis });
            drawing.SectionView(drawing.Add(new SampleLine { GroupId = group }), "0+000", 0, 0);
            drawing.Add(new Section { Name = "Corte - 0+000" });
            drawing.Add(new Section { Name = "Corte - 0+020" });
            drawing.Add(new Section { StyleName = "Sub-base" });
            drawing.Add(new MaterialSection { Name = "Aterro - 0+000" });
            drawing.Add(new Network { Name = "Rede" });
            drawing.Add(new Corridor { Name = "Corredor" });

            // The view model is built only after the drawing is filled, so every object added
            // above should appear in its tree.
            var viewModel = new VisibilityViewModel();

            // Names up to " - " are merged, so both "Corte" sections share one node and "Aterro -
            // 0+000" becomes "Aterro". The section with no name is listed by its StyleName.
            Assert.Equal(new[] { "Point Groups: Marcos", "Surfaces: TN", "Alignments: Eixo", "Profile Views: PV Eixo",
                "Sample Line Groups: SLG", "Section Views: 0+000", "Sections: Corte, Sub-base", "Material Sections: Aterro",
                "Pipe Networks: Rede", "Corridors: Corredor" },
                viewModel.TreeNodes.Select(n => n.Name + ": " + string.Join(", ", n.Children.Select(c => c.Name))));
            Assert.Equal(2, Node(viewModel, "Sections", "Corte").ObjectIds.Count);
            // A surface added with Visible false starts as an unchecked node.
            Assert.False(Node(viewModel, "Surfaces", "TN").IsVisible);
            Assert.True(Node(viewModel, "Alignments", "Eixo").IsVisible);
        }

        [Fact]
        public void SwitchesHideTheirObjectsWithWhatHangsOnThem()
        {
            var drawing = new CivilDrawing();
            // Points are numbered 1 to 3, but the group holds only 1 and 2, so hiding it must
            // leave point 3 shown.
            ObjectId[] points = new uint[] { 1, 2, 3 }.Select(n => drawing.Add(new CogoPoint { PointNumber = n })).ToArray();
            drawing.PointGroup("Marcos", 1, 2);
            ObjectId axis = drawing.Add(new Alignment { Name = "Eixo" });
            ObjectId other = drawing.Add(new Alignment { Name = "Outro" });
            ObjectId axisLabel = drawing.Add(new Label { FeatureId = axis });
            ObjectId otherLabel = drawing.Add(new Label { FeatureId = other });
            ObjectId group = drawing.Add(new SampleLineGroup { Name = "SLG", ParentAlignmentId = axis });
            ObjectId line = drawing.Add(new SampleLine { GroupId = group });
            ObjectId lineLabel = drawing.Add(new Label { FeatureId = line });
            ObjectId[] cuts = { drawing.Add(new Section { Name = "Corte - 0+000" }), drawing.Add(new Section { Name = "Corte - 0+020" }) };
            ObjectId[] surfaces = { drawing.Add(new Surface { Name = "TN" }), drawing.Add(new Surface { Name = "Projeto" }) };
            var viewModel = new VisibilityViewModel();
            // Visibility is read from the drawing's entities rather than the nodes, so these
            // checks prove the switches reached the objects.
            bool Visible(ObjectId id) => drawing.Get<Entity>(id).Visible;

            Node(viewModel, "Alignments", "Eixo").IsVisible = false;
            Node(viewModel, "Point Groups", "Marcos").IsVisible = false;
            Node(viewModel, "Sample Line Groups", "SLG").IsVisible = false;
            Node(viewModel, "Sections", "Corte").IsVisible = false;
            // Switching off a category node affects all of its children, as checked below for both
            // surfaces and their nodes.
            Node(viewModel, "Surfaces").IsVisible = false;

            // A label follows the alignment named by its FeatureId, so only Eixo and its label are
            // hidden.
            Assert.Equal(new[] { false, false, true, true }, new[] { axis, axisLabel, other, otherLabel }.Select(Visible));
            Assert.Equal(new[] { false, false, true }, points.Select(Visible));
            // Hiding the group also hides its sample line and that line's label.
            Assert.Equal(new[] { false, false, false }, new[] { group, line, lineLabel }.Select(Visible));
            Assert.All(cuts, id => Assert.False(Visible(id)));
            Assert.All(surfaces, id => Assert.False(Visible(id)));
            Assert.All(Node(viewModel, "Surfaces").Children, n => Assert.False(n.IsVisible));

            // Turning the node back on restores both the alignment and its label.
            Node(viewModel, "Alignments", "Eixo").IsVisible = true;
            Assert.True(Visible(axis) && Visible(axisLabel));
        }
    }
}
