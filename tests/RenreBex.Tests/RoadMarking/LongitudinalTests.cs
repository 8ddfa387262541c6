using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Strategies.Longitudinal;
using Xunit;

namespace RenreBex.Tests.RoadMarking
{
    [Collection("Drawing")]
    public class LongitudinalTests
    {
        [Fact]
        public void Lfo1_DrawsOneContinuousBandGroupedInABlockThatCarriesItsPropertySet()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            var strategy = new Lfo1Marking();

            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 0, 100));

            BlockReference block = Assert.Single(drawing.Blocks());
            Assert.Equal("Marcação", block.Name);
            Polyline band = Assert.Single(drawing.Content<Polyline>(block));
            Assert.Equal(100, band.Length, 3);
            Assert.Equal(0.15, band.ConstantWidth, 6);
            Assert.Equal(2, band.ColorIndex);
            Assert.Equal("Sinalizacao_2D", band.Layer);
            var properties = drawing.Properties(block);
            Assert.Equal("LFO-1", properties["01 - Tipo (MBST)"]);
            Assert.Equal("Tinta Acrílica", properties["02 - Material"]);
            Assert.Equal("Amarela", properties["03 - Cor"]);
            Assert.Equal(100.0, properties["07 - Estaca Final"]);
            Assert.Equal(100.0, properties["08 - Coord X Final"]);
            Assert.Equal(100.0, properties["10 - Comprimento (m)"]);
            Assert.Equal(15.0, (double)properties["12 - Area (m2)"], 6);
        }
    }
}
