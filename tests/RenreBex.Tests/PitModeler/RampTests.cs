using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PitModeler;
using PitModeler.Forms;
using PitModeler.Properties;
using Xunit;

namespace RenreBex.Tests.PitModeler
{
    /// <summary>
    /// The palette's buttons, run as they run the ramp after its inputs are read: the control itself
    /// needs an X display under Mono.
    /// </summary>
    [Collection("Drawing")]
    public class RampTests
    {
        /// <summary>Face 70° (274.7 %), a ramp 10 high at 10 % (100 long), 15 wide, taper 20.</summary>
        private static RampParameters Parameters() => new RampParameters
        {
            SlopeFace = Utils.ConvertAngleToPercent(70m, "°"),
            RampHeight = 10,
            RampSlope = 10,
            RampWidth = 15,
            TapperDistance = 20
        };

        private static Point3d[] Vertices(TestDrawing drawing, Polyline3d polyline)
        {
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
                return polyline.Cast<ObjectId>().Select(id => ((PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead)).Position).ToArray();
        }

        private static Point2d[] Vertices(Polyline polyline) =>
            Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToArray();

        [Theory]
        [InlineData(nameof(Ramp.CreatePitRamp), 110.0, 6)]
        [InlineData(nameof(Ramp.CreatePitRampUpDown), 90.0, 5)]
        [InlineData(nameof(Ramp.CreateDumpRamp), 110.0, 5)]
        [InlineData(nameof(Ramp.CreateDumpRampUpDown), 90.0, 5)]
        public void RampButton_DrawsTheClosedRampOutlineOnTheRampLayer_AndTheTaperedBorder(string kind, double endElevation, int pitVertices)
        {
            var make = (FormPit.RampMaker)System.Delegate.CreateDelegate(typeof(FormPit.RampMaker), typeof(Ramp).GetMethod(kind));
            var drawing = new TestDrawing();
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                ((LayerTable)tr.GetObject(drawing.Database.LayerTableId, OpenMode.ForWrite)).Add(new LayerTableRecord { Name = "RAMPA" });
                tr.Commit();
            }
            Polyline pit = drawing.Pline(true, 0, 0, 150, 0, 150, 120, 0, 120);
            pit.Elevation = 100;
            Settings.Default.RampLayer = "RAMPA";
            StackManager.Initialize();
            StackManager.StartListening(drawing.Document);
            try
            {
                drawing.Run(() => FormPit.MakeRamp(make, Parameters()), pit.Handle.ToString(), "0,0");
            }
            finally { Settings.Default.RampLayer = "0"; }

            Polyline3d ramp = drawing.All<Polyline3d>().Single();
            Point3d[] outline = Vertices(drawing, ramp);
            Assert.Equal("RAMPA", ramp.Layer);
            Assert.Equal(new Point3d(0, 0, 100), outline.First());
            Assert.Equal(outline.First(), outline.Last());
            Assert.Contains(outline, p => System.Math.Abs(p.Z - endElevation) < 1e-9);

            // The first edge, 150 long, is halved down to half the ramp length for a pit ramp
            // going up, to the full length for the others; the midpoints stay in the pit polyline.
            Assert.Equal(pitVertices, pit.NumberOfVertices);
            Polyline border = drawing.All<Polyline>().Single(p => p != pit);
            Assert.Contains(new Point2d(0, 0), Vertices(border));
            Assert.Equal(pit.NumberOfVertices + 2, border.NumberOfVertices);
        }

        /// <summary>Cancelling the vertex prompt after picking the polyline makes no ramp: the pick is not taken as (0,0,0).</summary>
        [Fact]
        public void RampButton_DrawsNothing_WhenThePointPromptIsCancelled()
        {
            var drawing = new TestDrawing();
            Polyline pit = drawing.Pline(true, 0, 0, 150, 0, 150, 120, 0, 120);
            pit.Elevation = 100;
            StackManager.Initialize();
            StackManager.StartListening(drawing.Document);

            drawing.Run(() => FormPit.MakeRamp(Ramp.CreatePitRamp, Parameters()), pit.Handle.ToString(), "");

            Assert.Empty(drawing.All<Polyline3d>());
            Assert.Single(drawing.All<Polyline>());
            Assert.Equal(4, pit.NumberOfVertices);
        }
    }
}
