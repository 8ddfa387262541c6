/*
 * Exercises TinSurfaceService on TIN surfaces shaped as square pyramids. The service lists the
 * drawing's surfaces, slices a chosen one at each elevation step into area rows with cumulative
 * trapezoid volumes, and raises events when surfaces change or its drawing goes away. Pyramid
 * gives known answers: the section at height z of a pyramid with a 400 square-unit base and height
 * h has area 400 × (1 − z/h)².
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using SurfaceCav.Models;
using SurfaceCav.Services;
using Xunit;

namespace RenreBex.Tests.SurfaceCav
{
    [Collection("Drawing")]
    public class CavSurfaceTests
    {
        /// <summary>A TIN in the drawing: a 20 × 20 square at the base level with its centre raised by the height.</summary>
        private static ObjectId Pyramid(TestDrawing drawing, string name, double baseLevel, double height)
        {
            // The surface is created first, and its vertices are added in a separate transaction
            // that is committed before the id is returned.
            ObjectId id = TinSurface.Create(drawing.Database, name);
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                ((TinSurface)tr.GetObject(id, OpenMode.ForWrite)).AddVertices(TestDrawing.Points(
                    0, 0, baseLevel, 20, 0, baseLevel, 20, 20, baseLevel, 0, 20, baseLevel, 10, 10, baseLevel + height));
                tr.Commit();
            }
            return id;
        }

        [Fact]
        public void GenerateCav_OnAPyramid_GivesTheAreaAtEachLevelAndTheTrapezoidVolumes()
        {
            var drawing = new TestDrawing();
            ObjectId pyramid = Pyramid(drawing, "Pilha", 0, 10);
            // The service is disposed at the end of each using block; events are counted only
            // while it lives.
            using (var service = new TinSurfaceService())
            {
                int changes = 0;
                service.SurfacesChanged += () => changes++;

                SurfaceModel surface = service.GetAllTinSurfaces().Single();
                Assert.Equal(("Pilha", pyramid), (surface.Name, surface.Id));
                // An interval of 1 on a pyramid of height 10 asks for levels 0, 1, 2 and so on.
                ElevationArea[] rows = service.GetAreasByElevations(surface.Id, 1).ToArray();

                // The apex is a point, with no contour: the table ends one step below it.
                Assert.Equal(Enumerable.Range(0, 10).Select(z => (double)z), rows.Select(r => r.Elevation));
                double volume = 0;
                for (int z = 0; z < 10; z++)
                {
                    // Expected area at level z, e.g. z = 1 gives 400 × 0.9² = 324; below is the
                    // area one level lower, used in the trapezoid (area + below) / 2 times the
                    // interval of 1.
                    double area = 400 * Math.Pow(1 - z / 10.0, 2), below = 400 * Math.Pow(1 - (z - 1) / 10.0, 2);
                    // The first level adds no volume; later levels add the trapezoid, so level 1
                    // totals (400 + 324) / 2 = 362.
                    volume += z == 0 ? 0 : (area + below) / 2;
                    Assert.Equal(area, rows[z].Area, 6);
                    Assert.Equal(volume, rows[z].Volume, 6);
                }
                Assert.Equal((400 + 324) / 2.0, rows[1].VolumeIncremental, 6);
                // The contours were only read: the drawing keeps none, and the surface raised no change that would drop the result.
                Assert.Empty(drawing.All<Polyline>());
                Assert.Equal(0, changes);
            }
        }

        [Fact]
        public void Interval_IsCheckedAgainstTheSurfacesRelief()
        {
            var drawing = new TestDrawing();
            ObjectId belowDatum = Pyramid(drawing, "Cava", -30, 10);
            ObjectId high = Pyramid(drawing, "Serra", 1000, 10);
            ObjectId flat = Pyramid(drawing, "Plana", 50, 0);
            using (var service = new TinSurfaceService())
            {
                // A base at −30 with height 10 and interval 5 gives levels −30 and −25; −20 is the
                // apex, which yields no row, so levels below zero behave like the rest.
                Assert.Equal(new[] { -30.0, -25 }, service.GetAreasByElevations(belowDatum, 5).Select(r => r.Elevation));
                // An interval of 20 is larger than the relief of 10, and an interval of 0 gives no
                // steps; both yield no rows rather than an exception.
                Assert.Empty(service.GetAreasByElevations(high, 20));
                Assert.Empty(service.GetAreasByElevations(high, 0));
                // A zero-height surface has no relief to slice, so it also yields nothing.
                Assert.Empty(service.GetAreasByElevations(flat, 1));
            }
        }

        [Fact]
        public void Service_FollowsItsDrawing_SurfaceChangesAndTheDrawingGoingAway()
        {
            var drawing = new TestDrawing();
            ObjectId pyramid = Pyramid(drawing, "Pilha", 0, 10);
            using (var service = new TinSurfaceService())
            {
                int changes = 0, gone = 0;
                service.SurfacesChanged += () => changes++;
                service.DocumentUnavailable += () => gone++;

                // A polyline is not a surface, so adding it raises no change, while adding a
                // second TIN does.
                drawing.Pline(true, 0, 0, 1, 0, 1, 1);
                Assert.Equal(0, changes);
                Pyramid(drawing, "Nova", 0, 5);
                Assert.True(changes > 0);
                var line = drawing.Pline(false, 0, 0, 1, 1);
                // Asking for the areas of an id that is not a TIN surface throws
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => service.GetAreasByElevations(line.ObjectId, 1));

                // Creating another drawing makes the service's drawing unavailable:
                // DocumentUnavailable fires once, and later calls on its surfaces throw.
                var other = new TestDrawing();
                Assert.Equal(1, gone);
                Assert.Throws<InvalidOperationException>(() => service.GetAreasByElevations(pyramid, 1));
            }
        }
    }
}
