/*
 * Runs longitudinal road-marking strategies through Civil3DService.ApplyMarking on test axes: an
 * alignment, a closed polyline and a feature line. It checks the polylines drawn inside the
 * resulting block and the property-set values recorded on it. It also checks the layers,
 * property-set definitions and layer filter left behind, the see-through preview and the station
 * prompt. MarkingDrawing builds the axes and reads back blocks, their contents and their
 * properties. The last two tests use reflection to check that the host finds each command and that
 * every strategy has its own display name.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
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
            // A straight axis 100 long along +X from the origin, starting at station 0.
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            var strategy = new Lfo1Marking();

            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 0, 100));

            BlockReference block = Assert.Single(drawing.Blocks());
            Assert.Equal("Marcação", block.Name);
            Polyline band = Assert.Single(drawing.Content<Polyline>(block));
            // One unbroken band, 0.15 wide, covers the whole 0 to 100 range; the recorded area is
            // length × width, 100 × 0.15 = 15.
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

        /// <summary>
        /// Left is + because these Y values come from bands drawn along an axis running east;
        /// "12x34" means twelve dashes adding up to 34 m on that line.
        /// </summary>
        public static TheoryData<IMarkingStrategy, string> Strategies => new TheoryData<IMarkingStrategy, string>
        {
            // Each line of bands: its offset from the axis (left +), how many, their total length, width and colour.
            { new LboMarking(), "0: 1x100 w0.15 c7" },
            { new Lfo2Marking(), "0: 12x34 w0.15 c2" },
            { new Lfo3Marking(), "0.125: 1x100 w0.15 c2 | -0.125: 1x100 w0.15 c2" },
            { new Lfo4Marking(), "0.175: 1x100 w0.15 c2 | -0.175: 12x34 w0.15 c2" },
            { new Lms1Marking(), "0: 1x100 w0.15 c7" },
            { new Lms2Marking(), "0: 12x34 w0.15 c7" },
            { new MciMarking(), "0.7: 1x100 w0.1 c7 | 0: 1x100 w1.3 c1 | -0.7: 1x100 w0.1 c7" },
            { new MfrMarking(), "0.125: 12x34 w0.15 c2 | -0.125: 12x34 w0.15 c2" }
        };

        [Theory]
        [MemberData(nameof(Strategies))]
        public void EachStrategy_DrawsItsBandsAndDashesAlongTheAlignment(IMarkingStrategy strategy, string expected)
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);

            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 0, 100));

            BlockReference block = Assert.Single(drawing.Blocks());
            Polyline[] bands = drawing.Content<Polyline>(block);
            // Groups bands by the Y of their first vertex, rounded to 3 decimals so float drift
            // does not split a line. The groups are listed from the leftmost (largest Y) down, in
            // the format of the expected strings.
            string drawn = string.Join(" | ", bands.GroupBy(b => Math.Round(b.GetPoint2dAt(0).Y, 3)).OrderByDescending(g => g.Key)
                .Select(g => $"{g.Key}: {g.Count()}x{Math.Round(g.Sum(b => b.Length), 2)} w{Math.Round(g.First().ConstantWidth, 3)} c{g.First().ColorIndex}"));
            Assert.Equal(expected, drawn);
            // Each band's first and last vertex share a Y, so the dashes run parallel to the
            // straight axis.
            Assert.All(bands, b => Assert.Equal(b.GetPoint2dAt(0).Y, b.GetPoint2dAt(b.NumberOfVertices - 1).Y, 9));
            Assert.Equal(strategy.DisplayName, drawing.Properties(block)["01 - Tipo (MBST)"]);
            // For MCI this is 100 × 0.1 + 100 × 1.3 + 100 × 0.1 = 150.
            Assert.Equal(bands.Sum(b => b.Length * b.ConstantWidth), (double)drawing.Properties(block)["12 - Area (m2)"], 6);
        }

        [Fact]
        public void StationRange_InitialAndLateralOffsets_PlaceTheBandAndItsRecordedEnds()
        {
            var drawing = new MarkingDrawing();
            // The axis starts at station 1000 at x 0, so a station minus 1000 is its X.
            ObjectId axis = drawing.Alignment(1000, 0, 0, 0, 100, 0, 0);
            var strategy = new Lfo1Marking();
            var config = MarkingDrawing.Config(strategy, 1020, 1080);
            config.InitialOffset = 5;
            // InitialOffset 5 moves the start from x 20 to 25; LateralOffset 2 puts the band at y
            // -2, to the right of the eastbound axis.
            config.LateralOffset = 2;

            Civil3DService.ApplyMarking(strategy, axis, config);

            BlockReference block = Assert.Single(drawing.Blocks());
            var band = MarkingDrawing.Bands(drawing.Content<Polyline>(block)).Single();
            Assert.Equal(new Point2d(25, -2), band.Start);
            Assert.Equal(new Point2d(80, -2), band.End);
            var properties = drawing.Properties(block);
            // The recorded start station and start X stay at the configured 1020 and 20, and the
            // length is the range, 1080 - 1020 = 60, not the drawn 55; the start Y carries the
            // lateral offset.
            Assert.Equal(1020.0, properties["04 - Estaca Inicial"]);
            Assert.Equal(20.0, properties["05 - Coord X Inicial"]);
            Assert.Equal(-2.0, properties["06 - Coord Y Inicial"]);
            Assert.Equal(60.0, properties["10 - Comprimento (m)"]);
        }

        [Fact]
        public void OnACurvedAlignment_TheOffsetBandFollowsTheArc()
        {
            var drawing = new MarkingDrawing();
            // A quarter turn to the left about (0, 50), radius 50.
            ObjectId axis = drawing.Alignment(0, 0, 0, Math.Tan(Math.PI / 8), 50, 50, 0);
            var strategy = new LboMarking();
            var config = MarkingDrawing.Config(strategy, 0, 100);
            config.LateralOffset = 1;

            Civil3DService.ApplyMarking(strategy, axis, config);

            Polyline band = Assert.Single(drawing.Content<Polyline>(Assert.Single(drawing.Blocks())));
            // With the offset of 1 to the right, away from the centre, the band is an arc of
            // radius 51, so its length is 51 × π/2 ≈ 80.11.
            Assert.Equal(51 * Math.PI / 2, band.Length, 2);
            Assert.Equal(51, band.GetPoint2dAt(0).GetDistanceTo(new Point2d(0, 50)), 3);
            Assert.Equal(51, band.GetPoint2dAt(band.NumberOfVertices - 1).GetDistanceTo(new Point2d(0, 50)), 3);
        }

        [Fact]
        public void AClosedPolylinePickedAsAxis_GetsAClosedBandOffsetOutward()
        {
            var drawing = new MarkingDrawing();
            Polyline square = drawing.Drawing.Pline(true, 0, 0, 20, 0, 20, 20, 0, 20);
            var strategy = new LboMarking();

            var picked = default(global::RoadMarking.Core.Models.AlignmentItem);
            // The handle answers the selection prompt inside Run; the closed polyline is taken as
            // a generic line running from 0 to 80 around its 20 by 20 perimeter.
            drawing.Drawing.Run(() => picked = Civil3DService.PromptForAlignment(), square.Handle.ToString());
            var config = MarkingDrawing.Config(strategy, picked.StartingStation, picked.EndingStation);
            config.LateralOffset = 1;
            Civil3DService.ApplyMarking(strategy, picked.Id, config);

            Assert.Equal("Polyline (Linha Genérica)", picked.Name);
            Assert.Equal(80, picked.EndingStation, 6);
            Polyline band = Assert.Single(drawing.Content<Polyline>(Assert.Single(drawing.Blocks())));
            Assert.True(band.Closed);
            // An offset of 1 outward turns the 20 square into a 22 square: perimeter 88, area 22²
            // = 484.
            Assert.Equal(88, band.Length, 6);
            Assert.Equal(484, band.Area, 6);
        }

        /// <summary>A graded feature line picked as the axis gets its band up to its end, its stations running by 3D distance.</summary>
        [Fact]
        public void ASlopedFeatureLinePickedAsAxis_GetsABandToItsEnd()
        {
            var drawing = new MarkingDrawing();
            // 40 m in plan rising 30 m: 50 m along the line.
            var featureLine = drawing.Drawing.Add(new FeatureLine(TestDrawing.Points(0, 0, 0, 40, 0, 30)));
            var strategy = new Lfo1Marking();

            var picked = default(global::RoadMarking.Core.Models.AlignmentItem);
            drawing.Drawing.Run(() => picked = Civil3DService.PromptForAlignment(), featureLine.Handle.ToString());
            Civil3DService.ApplyMarking(strategy, picked.Id, MarkingDrawing.Config(strategy, picked.StartingStation, picked.EndingStation));

            var band = MarkingDrawing.Bands(drawing.Content<Polyline>(Assert.Single(drawing.Blocks()))).Single();
            Assert.Equal(new Point2d(0, 0), band.Start);
            Assert.Equal(40, band.End.X, 6);
            // The end station follows the 3D length, 50, while the flat band reaches only x 40 in
            // plan.
            Assert.Equal(50, picked.EndingStation, 6);
        }

        [Fact]
        public void AnEmptyStationRange_DrawsNothingAndKeepsNoLayer()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            var strategy = new Lfo1Marking();

            // The range is reversed, 80 to 20, so no block and no polyline are drawn and the
            // strategy's layer is not left behind.
            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 80, 20));

            Assert.Empty(drawing.Blocks());
            Assert.Empty(drawing.Drawing.All<Polyline>());
            using (Transaction tr = drawing.Drawing.Database.TransactionManager.StartTransaction())
                Assert.False(((LayerTable)tr.GetObject(drawing.Drawing.Database.LayerTableId, OpenMode.ForRead)).Has("RenreBex-LFO-1"));
        }

        [Fact]
        public void ASecondMarking_GetsItsOwnBlockUnderTheSamePropertySetDefinition()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            var strategy = new Lms2Marking();

            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 0, 50));
            Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 50, 100));

            // The second block gets the suffix _1 rather than clashing with the first, while both
            // share a single property set definition and a single layer filter matching every
            // RenreBex- layer.
            Assert.Equal(new[] { "Marcação", "Marcação_1" }, drawing.Blocks().Select(b => b.Name));
            Assert.Equal(new[] { 0.0, 50.0 }, drawing.Blocks().Select(b => (double)drawing.Properties(b)["04 - Estaca Inicial"]));
            Assert.Equal(new[] { "RenreBex_Sinalizacao_2D" }, Civil3DService.GetAllPropertySetDefinitions());
            var filter = Assert.Single(drawing.Drawing.Database.LayerFilters.Root.NestedFilters.Cast<Autodesk.AutoCAD.LayerManager.LayerFilter>());
            Assert.Equal("NAME==\"RenreBex-*\"", filter.FilterExpression);
        }

        [Fact]
        public void ProjectedOnTheSurface_GivesAFlatBlockAndADrapedMeshBlock()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            using (Transaction tr = drawing.Drawing.Database.TransactionManager.StartTransaction())
            {
                var tin = (Autodesk.Civil.DatabaseServices.TinSurface)tr.GetObject(
                    Autodesk.Civil.DatabaseServices.TinSurface.Create(drawing.Drawing.Database, "Terreno"), OpenMode.ForWrite);
                // Corners at x -10 (z 9) and x 110 (z 21) give a rise of 12 over 120 m, and the
                // surface reaches past both ends of the axis, so the whole band drapes onto it.
                tin.AddVertices(TestDrawing.Points(-10, -10, 9, 110, -10, 21, 110, 10, 21, -10, 10, 9));
                tr.Commit();
            }
            var strategy = new Lfo1Marking();
            var config = MarkingDrawing.Config(strategy, Civil3DService.GetAllAlignments().Single().StartingStation, 100);
            config.ProjectToSurface = true;
            config.TargetSurfaceId = Civil3DService.GetAllSurfaces().Single().Id;

            Civil3DService.ApplyMarking(strategy, axis, config);

            // Projection yields two blocks: a flat one of 0.15-wide bands and a mesh draped on the
            // surface, each with its own property set definition.
            Assert.Equal(new[] { "Marcação_2D", "Marcação_3D" }, drawing.Blocks().Select(b => b.Name));
            Polyline flat = Assert.Single(drawing.Content<Polyline>(drawing.Blocks()[0]));
            Assert.Equal(0.15, flat.ConstantWidth, 6);
            SubDMesh mesh = Assert.Single(drawing.Content<SubDMesh>(drawing.Blocks()[1]));
            Assert.Equal("Sinalizacao_3D", mesh.Layer);
            // The terrain rises 0.1 a metre from 10 at x 0; the paint sits 0.02 above it.
            Extents3d box = mesh.GeometricExtents;
            Assert.Equal(10.02, box.MinPoint.Z, 6);
            Assert.Equal(100, box.MaxPoint.X, 2);
            Assert.Equal(20.02, box.MaxPoint.Z, 6);
            Assert.Equal(new[] { "RenreBex_Sinalizacao_2D", "RenreBex_Sinalizacao_3D" }, Civil3DService.GetAllPropertySetDefinitions());
        }

        [Fact]
        public void ThePreview_IsDrawnSeeThroughOnItsLayerAndGoesWhenTheMarkingIsApplied()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            var strategy = new Lfo2Marking();
            var config = MarkingDrawing.Config(strategy, 0, 100);

            // The preview is drawn as loose polylines, so All<Polyline> sees it here and finds
            // nothing after ApplyMarking, whose bands sit inside the block.
            Civil3DService.UpdateRealTimePreview(strategy, axis, config);
            Polyline[] preview = drawing.Drawing.All<Polyline>();
            Civil3DService.ApplyMarking(strategy, axis, config);

            Assert.Equal(12, preview.Length);
            Assert.All(preview, p => Assert.Equal("_RenreBex_Preview", p.Layer));
            // Transparency alpha 80 makes the preview see-through; the 12 dashes match the LFO-2
            // count in Strategies.
            Assert.All(preview, p => Assert.Equal(80, p.Transparency.Alpha));
            Assert.Empty(drawing.Drawing.All<Polyline>());
            Assert.Equal(12, drawing.Content<Polyline>(Assert.Single(drawing.Blocks())).Length);
        }

        [Fact]
        public void APickedPoint_GivesTheAlignmentStationOrTheDistanceAlongACurve()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(1000, 0, 0, 0, 100, 0, 0);
            Polyline curve = drawing.Drawing.Pline(false, 0, 10, 40, 10, 40, 50);
            double? onAlignment = null, onCurve = null;

            // The point is answered inside Run; (30,5) projects to x 30 on the station 1000 axis,
            // giving 1030, and its 5 m off the axis does not count.
            drawing.Drawing.Run(() => onAlignment = Civil3DService.PromptForStation(axis), "30,5");
            // (45,20) lies nearest (40,20) on the second segment, so the distance along the curve
            // is 40 + 10 = 50.
            drawing.Drawing.Run(() => onCurve = Civil3DService.PromptForStation(curve.ObjectId), "45,20");

            Assert.Equal(1030, onAlignment.Value, 9);
            Assert.Equal(50, onCurve.Value, 9);
        }

        [Fact]
        public void TheHostFindsEveryRoadMarkingCommand()
        {
            Assembly addIn = typeof(Civil3DService).Assembly;
            // The assembly names no command class, so the host scans every type. Each listed class
            // must hold a method registered under its command name, and GetType with true throws
            // if the class cannot be found.
            Assert.Empty(addIn.GetCustomAttributes<CommandClassAttribute>());
            foreach (var (type, command) in new[] { ("RenreBex.Commands.RoadMarkingCommand", "RENREBEX_LONGITUDINAIS"),
                ("RoadMarking.Commands.LongitudinalCommands", "CALDEBEX_LONGITUDINAIS"), ("RoadMarking.Commands.TransversalCommands", "SINAL_TRANSVERSAL"),
                ("RoadMarking.Commands.SymbolCommands", "ABIM_SIMBOLOS"), ("RoadMarking.Commands.SpecialAreaCommands", "SINAL_AREA"),
                ("RoadMarking.Commands.QuantitativosCommand", "RMB_QUANTITATIVOS"), ("RoadMarking.Commands.MaterialCommands", "CALDEBEX_MATERIAIS") })
                Assert.Contains(addIn.GetType(type, true).GetMethods().SelectMany(m => m.GetCustomAttributes<CommandMethodAttribute>()),
                    a => a.GlobalName == command);
        }

        [Fact]
        public void TheBuildHoldsOneStrategyPerMarking_AsMarkingFactoryLoadsThemAll()
        {
            // MarkingFactory takes every IMarkingStrategy in the assembly (on Windows all its types load).
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types cannot load; its Types
            // array holds the ones that did, with null for the rest.
            try { types = typeof(Civil3DService).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // Collects every concrete IMarkingStrategy in a RoadMarking.Strategies namespace,
            // built through its parameterless constructor.
            var strategies = types.Where(t => t.Namespace != null && t.Namespace.StartsWith("RoadMarking.Strategies"))
                .Where(t => typeof(IMarkingStrategy).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IMarkingStrategy)Activator.CreateInstance(t)).ToList();

            // No two strategies may share a display name, and the longitudinal category must hold
            // exactly these nine, compared sorted.
            Assert.Equal(strategies.Count, strategies.Select(s => s.DisplayName).Distinct().Count());
            Assert.Equal(new[] { "LBO", "LFO-1", "LFO-2", "LFO-3", "LFO-4", "LMS-1", "LMS-2", "MCI", "MFR" },
                strategies.Where(s => s.Category == "Longitudinais").Select(s => s.DisplayName).OrderBy(n => n));
        }
    }
}
