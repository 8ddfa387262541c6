using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using FenlaTix.Tools.AnotationSurfaces;
using FenlaTix.Tools.SurfaceReport.Commands;
using FenlaTix.Tools.SurfaceReport.Services;
using FenlaTix.Tools.SurfaceReport.Strategies.Attributes;
using FenlaTix.Tools.SurfaceReport.Strategies.Export;
using Xunit;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace RenreBex.Tests.FenlaTix
{
    /// <summary>RENREBEX_SURFACE_TABLE, RENREBEX_SURFACE_ANOTATION (behind the licence check) and the surface report's values.</summary>
    [Collection("Drawing")]
    public class SurfaceToolsTests
    {
        /// <summary>A 10 × 10 ground rising 0.75 per metre eastwards (2D area 100, 3D area 125), a flat cap 2 m over
        /// the ground's west edge, and the volume surface between them.</summary>
        private static (TestDrawing Drawing, TinSurface Ground, TinVolumeSurface Volume) Surfaces()
        {
            var drawing = new TestDrawing();
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                ObjectId ground = TinSurface.Create(drawing.Database, "Terreno"), cap = TinSurface.Create(drawing.Database, "Plato");
                ((TinSurface)tr.GetObject(ground, OpenMode.ForWrite)).AddVertices(TestDrawing.Points(0, 0, 0, 10, 0, 7.5, 10, 10, 7.5, 0, 10, 0));
                ((TinSurface)tr.GetObject(cap, OpenMode.ForWrite)).AddVertices(TestDrawing.Points(0, 0, 2, 10, 0, 2, 10, 10, 2, 0, 10, 2));
                var volume = (TinVolumeSurface)tr.GetObject(TinVolumeSurface.Create(drawing.Database, "Volume", ground, cap), OpenMode.ForRead);
                var tin = (TinSurface)tr.GetObject(ground, OpenMode.ForRead);
                tr.Commit();
                return (drawing, tin, volume);
            }
        }

        private static string[] Column(Table table, int column) => Enumerable.Range(0, 4).Select(r => table.Cells[r, column].TextString).ToArray();

        [Fact]
        public void SurfaceTable_ListsTheTinAreas_AndTheVolumeSurfaceFillAndCut()
        {
            var (drawing, ground, volume) = Surfaces();
            var fill = volume.GetVolumeProperties();

            string output = drawing.Run(AnotationSurface.TBSurface, ground.Handle.ToString(), "50,60");
            drawing.Run(AnotationSurface.TBSurface, volume.Handle.ToString(), "80,60");

            Assert.Contains("Surface TIN Area3D: 125.00", output);
            Table[] tables = drawing.All<Table>();
            Assert.Equal(new[] { "Relatório de Superficies", "Nome da Superficie", "Área 2D", "Área 3D" }, Column(tables[0], 0));
            Assert.Equal(new[] { "", "Terreno", "100.00 m²", "125.00 m²" }, Column(tables[0], 1).Select(t => t ?? "").ToArray());
            Assert.Equal(new Point3d(50, 60, 0), tables[0].Position);
            Assert.Equal("Relatório de Volumes", tables[1].Cells[0, 0].TextString);
            Assert.Equal(fill.AdjustedFillVolume.ToString("F2") + " m³", tables[1].Cells[2, 1].TextString);
            Assert.Equal(fill.AdjustedCutVolume.ToString("F2") + " m³", tables[1].Cells[3, 1].TextString);

            // Escape at the insertion point places no table.
            drawing.Run(AnotationSurface.TBSurface, ground.Handle.ToString(), "");
            Assert.Equal(2, drawing.All<Table>().Length);
        }

        [Fact]
        public void SurfaceAnnotation_LeadsFromThePickedPointToTheAreasText()
        {
            var (drawing, ground, _) = Surfaces();

            drawing.Run(AnotationSurface.MLSurface, ground.Handle.ToString(), "5,5", "-20,15");

            MLeader leader = Assert.Single(drawing.All<MLeader>());
            Assert.Equal("Terreno\nÁrea 2D: 100.00 m²\nÁrea 3D: 125.00 m²", leader.MText.Contents);
            Assert.Equal(new Point3d(5, 5, 0), leader.GetFirstVertex(0));
            Assert.Equal(new Point3d(-20, 15, 0), leader.GetLastVertex(0));

            // Escape at the arrow point, or while the note follows the cursor, leaves no leader.
            drawing.Run(AnotationSurface.MLSurface, ground.Handle.ToString(), "", "-20,15");
            drawing.Run(AnotationSurface.MLSurface, ground.Handle.ToString(), "5,5", "");
            Assert.Single(drawing.All<MLeader>());
        }

        [Fact]
        public void SurfaceReport_ValuesFillEveryAttributeOfTheirSurfaceType()
        {
            var (_, ground, volume) = Surfaces();
            var service = new CivilSurfaceValueService();
            var factory = new AttributeProviderFactory(new IAttributeProviderStrategy[] { new TinSurfaceAttributeProvider(), new TinVolumeSurfaceAttributeProvider() });

            foreach (Entity surface in new Entity[] { ground, volume })
            {
                var values = service.ExtractValues(surface);
                var attributes = factory.Get(service.GetSurfaceTypeName(surface)).GetAttributes();
                Assert.Equal(attributes.Select(a => a.Key).OrderBy(k => k), values.Keys.OrderBy(k => k));
            }
            Assert.Equal("7.50", service.ExtractValues(ground)["MaximumElevation"]);
            Assert.Equal("[[NetVolume]]", factory.Get("TinVolumeSurface").GetAttributes().Last().Macro);
        }

        [Fact]
        public void SurfaceReport_EachFormatAskedForReachesItsExporter()
        {
            var drawing = new TestDrawing();
            MethodInfo askFormat = typeof(SurfaceReportCommands).GetMethod("AskFormat", BindingFlags.NonPublic | BindingFlags.Static);
            // As GerarRelatorioSuperficie registers them.
            var factory = new ExporterFactory(new IReportExporterStrategy[] { new PdfExporter(), new WordExporter() });

            foreach (string answer in new[] { "PDF", "WORD" })
            {
                drawing.Document.Editor.Answers.Enqueue(answer);
                var format = (string)askFormat.Invoke(null, new object[] { drawing.Document.Editor });
                Assert.Equal(format, factory.Get(format).Format);
            }
        }
    }
}
