/*
 * Runs SimplifyCommand on 2D polylines, 3D polylines and feature lines, with scripted answers: an
 * entity handle, a tolerance and a mode. Substituir rewrites the vertices of the selected curve in
 * place. Nova leaves the curve untouched and adds a simplified Polyline3d copy. The tests check
 * the reported counts and the vertices that remain.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.SimplifierLines;
using Xunit;

namespace RenreBex.Tests.Tools
{
    [Collection("Drawing")]
    public class SimplifyTests
    {
        /// <summary>
        /// Reads the 2D polyline vertices as 3D points, in order.
        /// </summary>
        private static Point3d[] Vertices(Polyline polyline) =>
            Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint3dAt).ToArray();

        /// <summary>
        /// A 3D polyline enumerates its vertex ids, and each one is opened to read its position.
        /// </summary>
        private static Point3d[] Vertices(TestDrawing drawing, Polyline3d polyline)
        {
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
                return polyline.Cast<ObjectId>().Select(id => ((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position).ToArray();
        }

        [Fact]
        public void SimplifyLine_Substituir_RewritesThePolylineItself()
        {
            var drawing = new TestDrawing();
            // The vertex (5, 0.01) is 0.01 off the line from (0, 0) to (10, 0), and (10, 5) lies
            // on the next straight leg; with tolerance 0.1 both go, taking 5 vertices to 3.
            Polyline pline = drawing.Pline(false, 0, 0, 5, 0.01, 10, 0, 10, 5, 10, 10);

            string output = drawing.Run(new SimplifyCommand().Run, pline.Handle.ToString(), "0.1", "Substituir");

            Assert.Contains("Simplificado de 5 para 3 vértices.", output);
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0) }, Vertices(pline));
            // Only one curve remains, so replace mode adds no new entity.
            Assert.Single(drawing.All<Curve>());
        }

        [Fact]
        public void SimplifyLine_OnAClosedRing_KeepsEveryCorner()
        {
            var drawing = new TestDrawing();
            // The ring is built open but its last vertex repeats the first; only the collinear (5,
            // 0) is dropped, and each corner and the closing point stay.
            Polyline ring = drawing.Pline(false, 0, 0, 5, 0, 10, 0, 10, 10, 0, 10, 0, 0);

            drawing.Run(new SimplifyCommand().Run, ring.Handle.ToString(), "0.1", "S");

            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) },
                Vertices(ring));
        }

        [Fact]
        public void SimplifyLine_Nova_AddsASimplifiedCopyAndLeavesTheOriginal()
        {
            var drawing = new TestDrawing();
            // Both inputs carry elevations, and the kept vertices keep their Z, e.g. (10, 0, 2).
            var poly3d = drawing.Add(new Polyline3d(Poly3dType.SimplePoly, TestDrawing.Points(0, 0, 0, 5, 0.01, 1, 10, 0, 2, 10, 10, 3), false));
            var featureLine = drawing.Add(new FeatureLine(TestDrawing.Points(0, 20, 0, 5, 20, 0.5, 10, 20, 1, 10, 30, 1)));

            string output = drawing.Run(new SimplifyCommand().Run, poly3d.Handle.ToString(), "0.1", "Nova");
            output += drawing.Run(new SimplifyCommand().Run, featureLine.Handle.ToString(), "0.1", "Nova");

            Assert.Contains("Nova linha simplificada criada com 3 vértices.", output);
            // The original 3D polyline still has 4 vertices and the feature line still has 4 PIs.
            Assert.Equal(4, Vertices(drawing, poly3d).Length);
            Assert.Equal(4, featureLine.GetPoints(FeatureLinePointType.PIPoint).Count);
            // Both copies are Polyline3d, including the one made from the feature line, and they
            // are taken in creation order.
            Polyline3d[] copies = drawing.All<Polyline3d>().Where(p => p != poly3d).ToArray();
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 2), new Point3d(10, 10, 3) }, Vertices(drawing, copies[0]));
            Assert.Equal(new[] { new Point3d(0, 20, 0), new Point3d(10, 20, 1), new Point3d(10, 30, 1) }, Vertices(drawing, copies[1]));
        }

        [Fact]
        public void SimplifyLine_Substituir_OnAFeatureLine_DeletesTheDroppedPIs()
        {
            var drawing = new TestDrawing();
            // The PI at (5, 0.01, 0.5) is within tolerance of the line between its neighbours, and
            // it is removed from the feature line itself.
            var featureLine = drawing.Add(new FeatureLine(TestDrawing.Points(0, 0, 0, 5, 0.01, 0.5, 10, 0, 1, 10, 10, 1)));

            drawing.Run(new SimplifyCommand().Run, featureLine.Handle.ToString(), "0.1", "Substituir");

            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 1), new Point3d(10, 10, 1) },
                featureLine.GetPoints(FeatureLinePointType.PIPoint).ToArray());
        }
    }
}
