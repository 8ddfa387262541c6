/*
 * Checks the default layer settings, and that GlobalSettings.RampLayer gives the saved ramp layer
 * only once the drawing has that layer and falls back to "0" before then. Tests in the "Drawing"
 * collection run one at a time, which matters because they change the shared Settings.Default.
 */
using Autodesk.AutoCAD.DatabaseServices;
using PitModeler;
using PitModeler.Properties;
using Xunit;

namespace RenreBex.Tests.PitModeler
{
    [Collection("Drawing")]
    public class PitSettingsTests
    {
        [Fact]
        public void DefaultLayers_NameLayerZero_SoTheSettingsWindowSelectsIt()
        {
            new TestDrawing();

            Assert.Contains(Settings.Default.RampLayer, CivilUtils.GetAllLayerNames());
            Assert.Equal("0", Settings.Default.FaceLayer);
            Assert.Equal("0", Settings.Default.BermLayer);
        }

        [Fact]
        public void RampLayer_IsTheSavedLayerOnlyWhileTheDrawingHasIt()
        {
            var drawing = new TestDrawing();
            // The finally block resets this so later tests start from the default "0".
            Settings.Default.RampLayer = "RAMPA";
            try
            {
                Assert.Equal("0", GlobalSettings.RampLayer);

                using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    var layers = (LayerTable)tr.GetObject(drawing.Database.LayerTableId, OpenMode.ForWrite);
                    layers.Add(new LayerTableRecord { Name = "RAMPA" });
                    tr.Commit();
                }

                Assert.Equal("RAMPA", GlobalSettings.RampLayer);
            }
            finally { Settings.Default.RampLayer = "0"; }
        }
    }
}
