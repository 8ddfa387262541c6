/*
 * Drives the sign-quantity view model's selection command against a drawing built in memory. Block
 * adds named block definitions. ViewModel records the hide and show window callbacks in a list so
 * their order can be checked. Each test runs the command with the entity handles given as the
 * selection answer. The assertions require that the window is hidden before the pick and shown
 * after it, that signs are grouped by block name with counts, and that a cancelled pick keeps the
 * earlier list.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QuantifyTrafficSigns.ViewModels;
using Xunit;

namespace RenreBex.Tests.SignReport
{
    [Collection("Drawing")]
    public class SignReportTests
    {
        /// <summary>
        /// Creates an empty block definition with the given name and commits it in its own
        /// transaction, so the returned id can be used by BlockReferences added afterwards.
        /// </summary>
        private static ObjectId Block(TestDrawing drawing, string name)
        {
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(drawing.Database.BlockTableId, OpenMode.ForWrite);
                var record = new BlockTableRecord { Name = name };
                ObjectId id = table.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>
        /// The window list gets one entry per callback, in call order; the tests compare it as a
        /// sequence.
        /// </summary>
        private static (ListTrafficSignsViewModel, List<string>) ViewModel()
        {
            var window = new List<string>();
            var viewModel = new ListTrafficSignsViewModel
            {
                HideWindowAction = () => window.Add("hide"),
                ShowWindowAction = () => window.Add("show")
            };
            return (viewModel, window);
        }

        [Fact]
        public void SignReport_ListsEachSelectedSignBlockWithItsQuantity()
        {
            var drawing = new TestDrawing();
            ObjectId stop = Block(drawing, "R-1"), giveWay = Block(drawing, "R-2");
            // The Select is deferred, so the three references are only added when the handle
            // string below enumerates it; enumerating signs a second time would add three more.
            var signs = new[] { stop, giveWay, stop }.Select(block => drawing.Add(new BlockReference(new Point3d(0, 0, 0), block)));
            // The polyline is selected too; the expected list holds only the two block names, so
            // entities that are not block references are left out.
            Polyline edge = drawing.Pline(false, 0, 0, 10, 0);
            var (viewModel, window) = ViewModel();

            string handles = string.Join(" ", signs.Select(s => s.Handle.ToString()).Append(edge.Handle.ToString()));
            drawing.Run(() => viewModel.SelectSignsCommand.Execute(null), handles);

            Assert.Equal(new[] { "hide", "show" }, window);
            // stop is referenced twice and giveWay once, giving R-1 with 2 and R-2 with 1, in that
            // order.
            Assert.Equal(new[] { ("R-1", 2), ("R-2", 1) }, viewModel.Signs.Select(s => (s.Name, s.Quantity)));
        }

        [Fact]
        public void SignReport_DynamicSign_CountsUnderItsBlocksName()
        {
            var drawing = new TestDrawing();
            ObjectId stop = Block(drawing, "R-1");
            BlockReference plain = drawing.Add(new BlockReference(new Point3d(0, 0, 0), stop));
            // This reference points at an anonymous block definition but carries R-1 as its
            // dynamic block record; it must count under R-1, so the single row reads R-1 with 2.
            BlockReference changed = drawing.Add(new BlockReference(new Point3d(5, 0, 0), Block(drawing, "*U7")) { DynamicBlockTableRecord = stop });
            var (viewModel, _) = ViewModel();

            drawing.Run(() => viewModel.SelectSignsCommand.Execute(null), plain.Handle + " " + changed.Handle);

            Assert.Equal(("R-1", 2), viewModel.Signs.Select(s => (s.Name, s.Quantity)).Single());
        }

        [Fact]
        public void SignReport_CancelledSelection_ShowsTheWindowAgainAndKeepsTheList()
        {
            var drawing = new TestDrawing();
            BlockReference sign = drawing.Add(new BlockReference(new Point3d(0, 0, 0), Block(drawing, "A-1")));
            var (viewModel, window) = ViewModel();
            drawing.Run(() => viewModel.SelectSignsCommand.Execute(null), sign.Handle.ToString());

            // With no selection answer the pick is cancelled; the window is still hidden and shown
            // again, and the list from the first run stays.
            drawing.Run(() => viewModel.SelectSignsCommand.Execute(null));

            Assert.Equal(new[] { "hide", "show", "hide", "show" }, window);
            Assert.Equal("A-1", Assert.Single(viewModel.Signs).Name);
        }
    }
}
