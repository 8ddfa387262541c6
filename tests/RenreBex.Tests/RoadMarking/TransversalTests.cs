/*
 * Checks the transverse road markings by applying each strategy directly through
 * Civil3DService.ApplyMarking with the config the transverse window builds. It then reads back the
 * block references, their entities and their property sets through MarkingDrawing. TwoPoints
 * starts from the longitudinal defaults and switches to two-point mode between the given points.
 * Most tests use (10,0) to (10,7), a 7 m crossing; some switch back to alignment mode with a start
 * station. The assertions check counts, areas and extents against hand figures, the names of
 * blocks from one application, the preview kept until cleared, and the main window's special-areas
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Strategies.Transversais;
using RoadMarking.UI.ViewModels;
using Xunit;

namespace RenreBex.Tests.RoadMarking
{
    /// <summary>SINAL_TRANSVERSAL behind its window: each strategy through ApplyMarking with the config TransversalViewModel builds.</summary>
    [Collection("Drawing")]
    public class TransversalTests
    {
        /// <summary>The config TransversalViewModel builds in two-points mode: the strategy's defaults, as the longitudinal one, and the window's own.</summary>
        internal static MarkingConfig TwoPoints(IMarkingStrategy strategy, double x1, double y1, double x2, double y2)
        {
            // Both stations start at 0; tests that use alignment mode set StartStation themselves.
            MarkingConfig config = MarkingDrawing.Config(strategy, 0, 0);
            config.Mode = InsertionMode.ByTwoPoints;
            // Markings are kept 0.5 in from their end points. The Lombada test sees this as a
            // background from y 0.5 to 6.5 on the 0..7 crossing.
            config.BoundaryOffset = 0.5;
            config.Point1 = new Point3d(x1, y1, 0);
            config.Point2 = new Point3d(x2, y2, 0);
            config.CustomDirection = Vector2d.XAxis;
            config.IsBothWaysFull = true;
            config.RetentionTwoWay = true;
            config.SeparationLineWidth = 0.5;
            config.TriangleSpacing = 1.0;
            return config;
        }

        /// <summary>
        /// Sum of the polylines' plan areas, used where one part is made of several shapes.
        /// </summary>
        private static double Area(IEnumerable<Polyline> polylines) => polylines.Sum(p => p.Area);

        [Fact]
        public void Ftp1_StripesAndRetentionLinesGoInTheirOwnBlocksWithTheirWidthsAndPoints()
        {
            var drawing = new MarkingDrawing();
            var strategy = new Ftp1Marking();
            // A crossing 7 m long running north along x = 10.
            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            config.HasRetention = true;
            config.RetentionWidth = 0.5;

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            BlockReference[] blocks = drawing.Blocks();
            // One crossing block and two retention blocks, one for each half of the crossing; the
            // second retention block's name takes a _1 suffix.
            Assert.Equal(new[] { "FTP-1", "LRE", "LRE_1" }, blocks.Select(b => b.Name).OrderBy(n => n));
            BlockReference crossing = blocks.Single(b => b.Name == "FTP-1");
            Polyline[] stripes = drawing.Content<Polyline>(crossing);
            Assert.Equal(9, stripes.Length);
            // Nine stripes of 1.6 each give the 14.4 in the property set.
            Assert.All(stripes, s => Assert.Equal(1.6, s.Area, 6));
            Assert.Single(drawing.Content<Hatch>(crossing));
            var properties = drawing.Properties(crossing);
            Assert.Equal("FTP-1", properties["01 - Tipo (MBST)"]);
            Assert.Equal(14.4, (double)properties["12 - Area (m2)"], 6);
            Assert.Equal(7.0, (double)properties["10 - Comprimento (m)"], 6);

            // Each retention line covers half of the 7 m crossing: 0.5 wide by 3.5 long is 1.75.
            foreach (BlockReference retention in blocks.Where(b => b.Name.StartsWith("LRE")))
            {
                Assert.Equal(1.75, Area(drawing.Content<Polyline>(retention)), 6);
                var line = drawing.Properties(retention);
                Assert.Equal("Linha de Retenção", line["01 - Tipo (MBST)"]);
                Assert.Equal(0.5, line["11 - Largura (m)"]);
                Assert.Equal(3.5, (double)line["10 - Comprimento (m)"], 6);
                // Both retention lines report x 10 at their start and y 7 at their end.
                Assert.Equal(10.0, line["05 - Coord X Inicial"]);
                Assert.Equal(7.0, line["09 - Coord Y Final"]);
            }
        }

        [Fact]
        public void Ftp_AreaCountsEachStripeAndRetentionLineOnce()
        {
            var drawing = new MarkingDrawing();
            var ftp1 = new Ftp1Marking();
            var ftp2 = new Ftp2Marking();
            // Both strategies are applied to one drawing, so each area below must hold only that
            // strategy's own markings.
            foreach (IMarkingStrategy strategy in new IMarkingStrategy[] { ftp1, ftp2 })
            {
                MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
                config.HasRetention = true;
                Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);
            }

            // FTP-1 is 14.4 of stripes plus 2.8 of retention lines, two lines of 0.4 by 3.5 as in
            // the LRE end-station test. FTP-2 is its two 2.8 bands plus the same 2.8.
            Assert.Equal(14.4 + 2.8, ftp1.CalculateArea(null, null), 6);
            Assert.Equal(5.6 + 2.8, ftp2.CalculateArea(null, null), 6);
        }

        [Fact]
        public void Ftp1_BetweenKerbsSpansTheCrossingFromKerbToKerbLessTheOffset()
        {
            var drawing = new MarkingDrawing();
            var strategy = new Ftp1Marking();
            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            // Two open kerb lines at y −1 and y 8, 9 m apart; the crossing spans them in place of
            // the picked points.
            config.BoundaryIds = new List<ObjectId> { drawing.Drawing.Pline(false, 0, -1, 30, -1).ObjectId, drawing.Drawing.Pline(false, 0, 8, 30, 8).ObjectId };

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            Polyline[] stripes = drawing.Content<Polyline>(Assert.Single(drawing.Blocks()));
            // The longer span holds ten stripes instead of nine.
            Assert.Equal(10, stripes.Length);
            double[] ys = stripes.SelectMany(s => Enumerable.Range(0, 4).Select(i => s.GetPoint2dAt(i).Y)).ToArray();
            // The stripes run from −0.3 to 7.3, 0.7 in from each kerb.
            Assert.Equal(-0.3, ys.Min(), 6);
            Assert.Equal(7.3, ys.Max(), 6);
        }

        [Fact]
        public void Ftp1_AlongAnAlignmentLaysTheStripesAcrossTheRoadFromTheStation()
        {
            var drawing = new MarkingDrawing();
            // A 50 m straight alignment running east from (0,0) and starting at station 100, so
            // station 120 lies at x 20.
            ObjectId axis = drawing.Alignment(100, 0, 0, 0, 50, 0, 0);
            var strategy = new Ftp1Marking();
            MarkingConfig config = TwoPoints(strategy, 0, 0, 0, 0);
            config.Mode = InsertionMode.ByAlignment;
            config.StartStation = 120;

            Civil3DService.ApplyMarking(strategy, axis, config);

            Polyline[] stripes = drawing.Content<Polyline>(Assert.Single(drawing.Blocks()));
            Assert.Equal(9, stripes.Length);
            Assert.All(stripes, s => Assert.Equal(1.6, s.Area, 6));
            Point2d[] corners = stripes.SelectMany(s => Enumerable.Range(0, 4).Select(s.GetPoint2dAt)).ToArray();
            // The crossing is 4 m wide along the road from x 20 and runs from the axis to 6.8 m on
            // its right, toward negative y.
            Assert.Equal(20, corners.Min(p => p.X), 6);
            Assert.Equal(24, corners.Max(p => p.X), 6);
            Assert.Equal(-6.8, corners.Min(p => p.Y), 6);
            Assert.Equal(0, corners.Max(p => p.Y), 6);
        }

        /// <summary>A crossing whose stop line before it would start ahead of the alignment still gets its stripes, the stop line cut at the alignment's start.</summary>
        [Fact]
        public void Ftp1_AlongAnAlignment_NearItsStartWithRetentionLines_IsDrawn()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(100, 0, 0, 0, 50, 0, 0);
            var strategy = new Ftp1Marking();
            MarkingConfig config = TwoPoints(strategy, 0, 0, 0, 0);
            config.Mode = InsertionMode.ByAlignment;
            // Station 102 is 2 m past the alignment's start, close enough that the stop line
            // before the crossing would begin before station 100.
            config.StartStation = 102;
            config.HasRetention = true;

            Civil3DService.ApplyMarking(strategy, axis, config);

            BlockReference[] blocks = drawing.Blocks();
            Assert.Equal(9, drawing.Content<Polyline>(blocks.Single(b => b.Name == "FTP-1")).Length);
            // Each stop line spans half the 7 m road. The one before runs from station 100.2 back to 99.8,
            // so only 0.2 of its 0.4 is painted; the one after keeps all of it.
            Assert.Equal(new[] { 0.7, 1.4 }, blocks.Where(b => b.Name.StartsWith("LRE"))
                .Select(b => Math.Round(Area(drawing.Content<Polyline>(b)), 6)).OrderBy(a => a));
        }

        [Fact]
        public void Ftp1_ProjectedOnTheSurface_EachPartGetsAFlatBlockAndADrapedOne()
        {
            var drawing = new MarkingDrawing();
            // A TIN built from four corners, z 4 along y −10 and z 7 along y 20, forming a plane.
            var terrain = (Autodesk.Civil.DatabaseServices.TinSurface)Autodesk.Civil.DatabaseServices.TinSurface.Create(drawing.Drawing.Database, "Terreno").Open(OpenMode.ForWrite);
            terrain.AddVertices(TestDrawing.Points(-10, -10, 4, 30, -10, 4, 30, 20, 7, -10, 20, 7));
            var strategy = new Ftp1Marking();
            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            config.HasRetention = true;
            config.ProjectToSurface = true;
            config.TargetSurfaceId = terrain.ObjectId;

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            var blocks = drawing.Blocks().ToDictionary(b => b.Name);
            // Each part gets a flat _2D block and a draped _3D block; the two retention lines
            // again take a _1 suffix.
            Assert.Equal(new[] { "FTP-1_2D", "FTP-1_3D", "LRE_2D", "LRE_2D_1", "LRE_3D", "LRE_3D_1" }, blocks.Keys.OrderBy(n => n));
            Assert.Equal(9, drawing.Content<Polyline>(blocks["FTP-1_2D"]).Length);
            // The draped stripes are meshes, one for each flat stripe.
            SubDMesh[] stripes = drawing.Content<SubDMesh>(blocks["FTP-1_3D"]);
            Assert.Equal(9, stripes.Length);
            // The terrain rises 0.1 a metre northwards from 5 at y 0; the paint sits 0.02 above it.
            Assert.All(stripes.Select(m => m.GeometricExtents), box =>
            {
                Assert.Equal(5 + 0.1 * box.MinPoint.Y + 0.02, box.MinPoint.Z, 6);
                Assert.Equal(5 + 0.1 * box.MaxPoint.Y + 0.02, box.MaxPoint.Z, 6);
            });
            Assert.Single(drawing.Content<SubDMesh>(blocks["LRE_3D_1"]));
            // The draped block reports the same 14.4 area as the flat stripes.
            Assert.Equal(14.4, (double)drawing.Properties(blocks["FTP-1_3D"])["12 - Area (m2)"], 6);
        }

        [Fact]
        public void Ftp2_DrawsTwoFullBandsAcrossTheRoad()
        {
            var drawing = new MarkingDrawing();
            var strategy = new Ftp2Marking();

            // No retention is asked for, so a single block results.
            Civil3DService.ApplyMarking(strategy, ObjectId.Null, TwoPoints(strategy, 10, 0, 10, 7));

            BlockReference block = Assert.Single(drawing.Blocks());
            Assert.Equal("FTP-2", block.Name);
            Polyline[] bands = drawing.Content<Polyline>(block);
            Assert.Equal(2, bands.Length);
            // Two bands of 2.8 each, 5.6 in the property set.
            Assert.All(bands, b => Assert.Equal(2.8, b.Area, 6));
            Assert.Equal(5.6, (double)drawing.Properties(block)["12 - Area (m2)"], 6);
        }

        [Fact]
        public void Ldp_DashesTheLineAndPutsItsYieldSymbolInAnotherBlock()
        {
            var drawing = new MarkingDrawing();
            var strategy = new LdpMarking();
            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            // Asks for the yield symbol, set 1.0 from the line.
            config.HasSipSymbol = true;
            config.SipOffset = 1.0;

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            BlockReference[] blocks = drawing.Blocks();
            BlockReference line = blocks.Single(b => b.Name == "LDP_Tracado");
            Polyline[] dashes = drawing.Content<Polyline>(line);
            // Seven dashes of 0.2 each along the 7 m, 1.4 in all.
            Assert.Equal(7, dashes.Length);
            Assert.All(dashes, d => Assert.Equal(0.2, d.Area, 6));
            Assert.Equal(1.4, (double)drawing.Properties(line)["12 - Area (m2)"], 6);
            BlockReference symbol = blocks.Single(b => b.Name == "SIP");
            var properties = drawing.Properties(symbol);
            Assert.Equal("Símbolo R-2", properties["01 - Tipo (MBST)"]);
            // The symbol's area property equals the summed area of its polylines.
            Assert.Equal(Area(drawing.Content<Polyline>(symbol)), (double)properties["12 - Area (m2)"], 6);
        }

        /// <summary>An LDP set at the alignment's last station is drawn, its width kept inside the alignment.</summary>
        [Fact]
        public void Ldp_AlongAnAlignment_AtItsEndStation_IsDrawn()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(100, 0, 0, 0, 50, 0, 0);
            var strategy = new LdpMarking();
            MarkingConfig config = TwoPoints(strategy, 0, 0, 0, 0);
            config.Mode = InsertionMode.ByAlignment;
            // Station 150 is the alignment's last: 100 plus its 50 m length.
            config.StartStation = 150;

            Civil3DService.ApplyMarking(strategy, axis, config);

            Polyline[] dashes = drawing.Content<Polyline>(Assert.Single(drawing.Blocks()));
            Assert.Equal(4, dashes.Length);
            Assert.All(dashes, d => Assert.Equal(0.2, d.Area, 6));
            // No dash corner passes x 50, the alignment's end.
            Assert.Equal(50, dashes.SelectMany(d => Enumerable.Range(0, 4).Select(i => d.GetPoint2dAt(i).X)).Max(), 6);
        }

        /// <summary>An LDP that can't be drawn, here along an alignment shorter than its width, fails; its preview keeps
        /// the last one shown, and clearing the preview still removes that.</summary>
        [Fact]
        public void Ldp_APreviewThatCannotBeDrawn_KeepsTheLastOneUntilCleared()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 50, 0, 0);
            // Runs from (0,10) to (0.2,10): 0.2 m long, starting at station 0.
            ObjectId shortAxis = drawing.Alignment(0, 0, 10, 0, 0.2, 10, 0);
            var strategy = new LdpMarking();
            MarkingConfig config = TwoPoints(strategy, 0, 0, 0, 0);
            config.Mode = InsertionMode.ByAlignment;
            config.StartStation = 20;

            // The first preview draws four dashes at station 20 on the 50 m axis.
            Civil3DService.UpdateRealTimePreview(strategy, axis, config);
            Polyline[] shown = drawing.Drawing.All<Polyline>();
            Civil3DService.UpdateRealTimePreview(strategy, shortAxis, config);

            Assert.Equal(4, shown.Length);
            // After the failed update the same polylines remain in the drawing.
            Assert.Equal(shown, drawing.Drawing.All<Polyline>());
            Civil3DService.ClearPreview();
            // ClearPreview removes the preview that was kept.
            Assert.Empty(drawing.Drawing.All<Polyline>());
        }

        [Fact]
        public void Lre_DrawsOneLineAsWideAsSet()
        {
            var drawing = new MarkingDrawing();
            var strategy = new LreMarking();

            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            // 0.3 wide across the 7 m gives 2.1.
            config.Width = 0.3;

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            BlockReference block = Assert.Single(drawing.Blocks());
            Assert.Equal(2.1, Assert.Single(drawing.Content<Polyline>(block)).Area, 6);
            var properties = drawing.Properties(block);
            Assert.Equal(2.1, (double)properties["12 - Area (m2)"], 6);
            Assert.Equal(7.0, (double)properties["10 - Comprimento (m)"], 6);
        }

        /// <summary>An LRE set at the alignment's last station keeps its full thickness, moved back inside the alignment.</summary>
        [Fact]
        public void Lre_AlongAnAlignment_AtItsEndStation_KeepsItsThickness()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(100, 0, 0, 0, 50, 0, 0);
            var strategy = new LreMarking();
            MarkingConfig config = TwoPoints(strategy, 0, 0, 0, 0);
            config.Mode = InsertionMode.ByAlignment;
            config.StartStation = 150;

            Civil3DService.ApplyMarking(strategy, axis, config);

            BlockReference block = Assert.Single(drawing.Blocks());
            // 0.4 thick by 3.5, half the 7 m road, both in the drawn outline and in the reported
            // area.
            Assert.Equal(0.4 * 3.5, Assert.Single(drawing.Content<Polyline>(block)).Area, 6);
            Assert.Equal(0.4 * 3.5, (double)drawing.Properties(block)["12 - Area (m2)"], 6);
        }

        [Fact]
        public void Mcc_AreaHoldsTheBackgroundAndTheSquares()
        {
            var drawing = new MarkingDrawing();
            var strategy = new MccMarking();
            MarkingConfig config = TwoPoints(strategy, 10, 0, 10, 7);
            // Asks for the background under the squares.
            config.PaintBackground = true;

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, config);

            BlockReference block = Assert.Single(drawing.Blocks());
            Polyline[] shapes = drawing.Content<Polyline>(block);
            // The background, in the secondary colour, covers 14.
            Assert.Equal(14.0, shapes.Single(s => s.ColorIndex == config.SecondaryColorIndex).Area, 6);
            Assert.Equal(18, shapes.Count(s => s.ColorIndex == 7));
            // The area property sums the background and 18 squares of 0.16 each.
            Assert.Equal(14.0 + 18 * 0.16, (double)drawing.Properties(block)["12 - Area (m2)"], 6);
        }

        [Fact]
        public void FaixaElevada_AreaHoldsTheBackgroundStripesRampsAndTriangles()
        {
            var drawing = new MarkingDrawing();
            var strategy = new FaixaElevadaMarking();

            Civil3DService.ApplyMarking(strategy, ObjectId.Null, TwoPoints(strategy, 10, 0, 10, 7));

            BlockReference block = Assert.Single(drawing.Blocks());
            Polyline[] shapes = drawing.Content<Polyline>(block);
            // The fourteen three-vertex shapes are the triangles.
            Assert.Equal(14, shapes.Count(s => s.NumberOfVertices == 3));
            // Background 35, eight stripes of 1.6, two ramps of 10.5 and fourteen triangles of
            // 0.36, all summed.
            Assert.Equal(35.0 + 8 * 1.6 + 2 * 10.5 + 14 * 0.36, (double)drawing.Properties(block)["12 - Area (m2)"], 6);
        }

        [Fact]
        public void Lombada_StripesStayInsideTheBackgroundBetweenTheKerbOffsets()
        {
            var drawing = new MarkingDrawing();
            // Both Lombada kinds are applied to one drawing, one block each.
            foreach (LombadaBaseMarking strategy in new LombadaBaseMarking[] { new LombadaAMarking(), new LombadaBMarking() })
                Civil3DService.ApplyMarking(strategy, ObjectId.Null, TwoPoints(strategy, 10, 0, 10, 7));

            BlockReference[] blocks = drawing.Blocks();
            Assert.Equal(2, blocks.Length);
            foreach (BlockReference block in blocks)
            {
                Polyline[] shapes = drawing.Content<Polyline>(block);
                // The background is in colour 250. The 0.5 boundary offset places it from y 0.5 to
                // 6.5 between the points at 0 and 7.
                Polyline background = shapes.Single(s => s.ColorIndex == 250);
                Extents3d box = background.GeometricExtents;
                Assert.Equal(0.5, box.MinPoint.Y, 6);
                Assert.Equal(6.5, box.MaxPoint.Y, 6);
                // Every vertex of every shape stays within the background's X range, allowing 1e-9
                // for rounding.
                Assert.All(shapes, s => Assert.All(Enumerable.Range(0, s.NumberOfVertices).Select(s.GetPoint2dAt),
                    p => Assert.InRange(p.X, box.MinPoint.X - 1e-9, box.MaxPoint.X + 1e-9)));
                // The property area is the sum of all the polylines, background included.
                Assert.Equal(Area(shapes), (double)drawing.Properties(block)["12 - Area (m2)"], 6);
            }
        }

        [Fact]
        public void SpecialAreas_ThePanelOpensOnMacAndAppliesItAlongTheAlignment()
        {
            var drawing = new MarkingDrawing();
            drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            // Called before MainViewModel is built; the test then expects the category to bring up
            // MAC.
            QuantityTests.LoadStrategies();
            var vm = new MainViewModel { SelectedCategory = "Áreas Especiais" };

            // The drawing's only alignment.
            vm.SelectedAlignment = vm.AvailableAlignments.Single();
            // EndStation is entered as text; 20 m is the length the block then reports.
            vm.EndStation = "20";
            vm.ApplyMarkingCommand.Execute(null);

            Assert.Equal("MAC", vm.SelectedMarking.DisplayName);
            var properties = drawing.Properties(Assert.Single(drawing.Blocks()));
            Assert.Equal("MAC", properties["01 - Tipo (MBST)"]);
            Assert.Equal(20.0, properties["10 - Comprimento (m)"]);
        }
    }
}
