/*
 * Checks how Border.TaperBorder and Border.TaperDumpBorder insert taper vertices into a closed 100
 * by 100 square around a picked vertex, comparing the vertex list, the lookup of the picked vertex
 * and the closure. Round trims points to 9 decimals so ones computed with trigonometry compare
 * exactly with whole numbers.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PitModeler;
using Xunit;

namespace RenreBex.Tests.PitModeler
{
    public class BorderTests
    {
        private static Polyline Square()
        {
            var square = new Polyline { Closed = true, Elevation = 5 };
            double[] xy = { 0, 0, 100, 0, 100, 100, 0, 100 };
            for (int i = 0; i < 4; i++) square.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return square;
        }

        private static Point2d[] Vertices(Polyline polyline) =>
            Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToArray();

        private static Point2d Round(Point2d p) => new Point2d(Math.Round(p.X, 9), Math.Round(p.Y, 9));

        [Fact]
        public void TaperBorder_KeepsThePickedVertex_AndCutsTheFootInOnTheEdgeBeforeIt()
        {
            Polyline tapered = Border.TaperBorder(Square(), 2, 20, 15, 0, -Math.PI / 2);

            // Vertex 2 at (100,100) stays, (100,80) lies 20 back on the edge from (100,0), and
            // (100,115), 15 beyond the vertex, is inserted before it.
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(100, 0), new Point2d(100, 80), new Point2d(100, 115), new Point2d(100, 100), new Point2d(0, 100) },
                Vertices(tapered).Select(Round));
            Assert.Equal(new Point3d(100, 100, 5), tapered.GetPoint3dAt(Utils.GetIndexVertex(tapered, new Point3d(100, 100, 5))));
            Assert.True(tapered.Closed);
        }

        [Fact]
        public void TaperBorder_AtTheFirstVertex_PutsTheFootOnTheClosingSegment_AndATaperLongerThanTheEdgeStartsAtItsVertex()
        {
            Polyline tapered = Border.TaperDumpBorder(Square(), 0, 500, 15, 0, -Math.PI / 2);

            // The taper of 500 is longer than the 100-long closing edge, so the foot is (0,100)
            // itself and only (0,-15) is added, after it; vertex 0 keeps index 0.
            Assert.Equal(new[] { new Point2d(0, 0), new Point2d(100, 0), new Point2d(100, 100), new Point2d(0, 100), new Point2d(0, -15) },
                Vertices(tapered).Select(Round));
            Assert.Equal(0, Utils.GetIndexVertex(tapered, new Point3d(0, 0, 5)));
        }
    }
}
