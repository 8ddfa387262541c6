/*
 * Runs the polyline annotation commands with scripted answers. RunMLPolylineData takes a polyline
 * handle and two points, then adds a multileader whose text is fields on that polyline's layer,
 * length and area. SyncPolylineAnnotationsCmd erases leaders whose polyline was erased. Field and
 * Layer build the exact field codes that the leader text must contain.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Tools.PolylineAnnotations;
using Xunit;

namespace RenreBex.Tests.Tools
{
    [Collection("Drawing")]
    public class PolylineAnnotationsTests
    {
        /// <summary>
        /// The format suffix is part of the expected text; both helpers refer to the entity by its
        /// OldIdPtr value, as the field codes do.
        /// </summary>
        private static string Field(Entity entity, string property) =>
            $"%<\\AcObjProp Object(%<\\_ObjId {entity.ObjectId.OldIdPtr.ToInt64()}>%).{property} \\f \"%lu2%pr2\">%";

        private static string Layer(Entity entity) => $"%<\\AcObjProp Object(%<\\_ObjId {entity.ObjectId.OldIdPtr.ToInt64()}>%).Layer>%";

        [Fact]
        public void MLPolyData_PutsALeaderWithLiveFieldsOnThePolyline()
        {
            var drawing = new TestDrawing();
            Polyline square = drawing.Pline(true, 0, 0, 10, 0, 10, 10, 0, 10);

            // The answers are the polyline handle, the arrow point and the text point, which
            // become the first and last leader vertices.
            drawing.Run(new PolylineAnnotationsCmd().RunMLPolylineData, square.Handle.ToString(), "5,10", "15,20");

            MLeader leader = Assert.Single(drawing.All<MLeader>());
            Assert.Equal(Layer(square) + "\\PComprimento: " + Field(square, "Length") + " m\\PÁrea: " + Field(square, "Area") + " m²",
                leader.MText.Contents);
            Assert.Equal(new Point3d(5, 10, 0), leader.GetFirstVertex(0));
            Assert.Equal(new Point3d(15, 20, 0), leader.GetLastVertex(0));
        }

        [Fact]
        public void MLPolyData_WhenTheDragIsCancelled_LeavesNoLeader()
        {
            var drawing = new TestDrawing();
            Polyline line = drawing.Pline(false, 0, 0, 10, 0);

            // Only the first point is given, so the second prompt gets no point and no leader is
            // created.
            drawing.Run(new PolylineAnnotationsCmd().RunMLPolylineData, line.Handle.ToString(), "5,10");

            Assert.Empty(drawing.All<MLeader>());
        }

        [Fact]
        public void MLSync_ErasesLeadersWhosePolylineIsGoneAndRefreshesTheRest()
        {
            var drawing = new TestDrawing();
            Polyline gone = drawing.Pline(false, 0, 0, 10, 0);
            Polyline kept = drawing.Pline(false, 0, 20, 10, 20, 10, 30);
            var command = new PolylineAnnotationsCmd();
            // Both leaders are created with the same command instance before the edit.
            drawing.Run(command.RunMLPolylineData, gone.Handle.ToString(), "5,0", "5,5");
            drawing.Run(command.RunMLPolylineData, kept.Handle.ToString(), "10,25", "20,25");
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                tr.GetObject(gone.ObjectId, OpenMode.ForWrite).Erase();
                ((Polyline)tr.GetObject(kept.ObjectId, OpenMode.ForWrite)).Closed = true;
                tr.Commit();
            }

            string output = drawing.Run(command.SyncPolylineAnnotationsCmd);

            // One leader lost its polyline to the erase, so the message reports 1.
            Assert.Contains("Sync concluído! 1 anotação(ões) órfã(s) removida(s).", output);
            MLeader leader = Assert.Single(drawing.All<MLeader>());
            Assert.EndsWith("\\PÁrea: " + Field(kept, "Area") + " m²", leader.MText.Contents);
            Assert.Equal(0, Application.GetSystemVariable("FIELDDISPLAY"));
        }
    }
}
