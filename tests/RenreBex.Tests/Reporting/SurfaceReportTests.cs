/*
 * Builds small TIN and volume surfaces and checks the tokens the report providers resolve for
 * them. It goes through the extractor, CivilDataService and the provider chosen by CanHandle, as
 * the report manager does. Square is shared with ReportManagerTests.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Civil3D.Extractors;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Services;
using Xunit;

namespace RenreBex.Tests.Reporting
{
    [Collection("Drawing")]
    public class SurfaceReportTests
    {
        /// <summary>
        /// These are the same providers the report manager uses; Tokens takes the first whose
        /// CanHandle accepts the type, so their order decides any overlap.
        /// </summary>
        private static readonly ICivilObjectTokenProvider[] Providers =
            { new AlignmentTokenProvider(), new TinSurfaceTokenProvider(), new TinVolumeSurfaceTokenProvider(), new NetworkTokenProvider() };

        /// <summary>
        /// Builds a 10 by 10 TIN from four corners, with the y 0 edge at south and the y 10 edge at
        /// north; with 100 and 110 it is a plane rising 1 per metre of y.
        /// </summary>
        internal static ObjectId Square(TestDrawing drawing, string name, double south, double north)
        {
            ObjectId id = TinSurface.Create(drawing.Database, name);
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                ((TinSurface)tr.GetObject(id, OpenMode.ForWrite)).AddVertices(TestDrawing.Points(0, 0, south, 10, 0, south, 10, 10, north, 0, 10, north));
                tr.Commit();
            }
            return id;
        }

        /// <summary>The tokens of the first object of a type, through the services and the provider the report manager picks for it.</summary>
        private static System.Collections.Generic.IDictionary<string, string> Tokens(string type, ICivilObjectExtractor extractor)
        {
            var items = new CivilDocumentService(new[] { extractor }).GetObjectsByType(type);
            var objects = new CivilDataService().GetObjects(items);
            return Providers.First(p => p.CanHandle(type)).ResolveAll(objects[0], new ReportFormatSettings());
        }

        [Fact]
        public void ATinSurfaceReportGivesItsAreasElevationsAndTriangles()
        {
            var drawing = new TestDrawing();
            Square(drawing, "Terreno", 100, 110);
            TinVolumeSurface.Create(drawing.Database, "Volume", Square(drawing, "Base", 100, 100), Square(drawing, "Topo", 102, 102));

            // The volume surface is no TIN surface.
            Assert.Equal(new[] { "Terreno", "Base", "Topo" },
                new CivilDocumentService(new[] { new TinSurfaceExtractor() }).GetObjectsByType("Superfície TIN").Select(i => i.Name));
            var tokens = Tokens("Superfície TIN", new TinSurfaceExtractor());

            Assert.Equal("Terreno", tokens["{{Surface.Name}}"]);
            // Plan area is 10 × 10 = 100; the slope length across y is √(10² + 10²) ≈ 14.142, so
            // the 3D area is 141.42, and each of the two triangles covers 50.
            Assert.Equal("100.00", tokens["{{Surface.Area2D}}"]);
            Assert.Equal("141.42", tokens["{{Surface.Area3D}}"]);
            Assert.Equal("110.000", tokens["{{Surface.MaxElevation}}"]);
            Assert.Equal("100.000", tokens["{{Surface.MinElevation}}"]);
            Assert.Equal("4", tokens["{{Surface.PointsCount}}"]);
            Assert.Equal("2", tokens["{{Surface.TrianglesCount}}"]);
            Assert.Equal("50.00", tokens["{{Surface.MaxTriangleArea}}"]);
        }

        [Fact]
        public void AVolumeSurfaceReportGivesItsVolumesAndBothSurfaces()
        {
            var drawing = new TestDrawing();
            TinVolumeSurface.Create(drawing.Database, "Volume", Square(drawing, "Base", 100, 100), Square(drawing, "Topo", 102, 102));

            var tokens = Tokens("Superfície de Volume", new VolumeSurfaceExtractor());

            Assert.Equal("Volume", tokens["{{Surface.Name}}"]);
            // Base at 100 and Topo at 102 over 100 m² give 2 × 100 = 200 of fill and no cut, and
            // the net is reported as cut minus fill, -200. Topo is flat, so its 3D area equals its
            // plan area, 100.
            Assert.Equal("200.00", tokens["{{Volume.AdjustedFill}}"]);
            Assert.Equal("0.00", tokens["{{Volume.AdjustedCut}}"]);
            Assert.Equal("-200.00", tokens["{{Volume.AdjustedNet}}"]);
            Assert.Equal("Base", tokens["{{Volume.BaseName}}"]);
            Assert.Equal("Topo", tokens["{{Volume.CompName}}"]);
            Assert.Equal("100.00", tokens["{{Volume.CompArea3D}}"]);
        }
    }
}
