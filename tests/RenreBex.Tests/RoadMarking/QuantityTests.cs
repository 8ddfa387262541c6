/*
 * Tests the quantity take-off on drawings built by the real strategies through
 * Civil3DService.ApplyMarking. Quantify replays the command's steps in order: the selection
 * prompt, CadDataReader extraction, filtering by the view model's category switches,
 * QuantityCalculator aggregation and AutoCadTableExporter export. The tests then read the table
 * back cell by cell. Other tests check which category each strategy's marking gets, the saved
 * quantity settings, and the material manager's saved materials and mappings. Tests that save
 * settings or mappings put the defaults back in finally blocks, because saved values are read by
 * the next view model that is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Models.Quantity;
using RoadMarking.Core.Quantities;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.Strategies.AreasEspeciais;
using RoadMarking.Strategies.Longitudinal;
using RoadMarking.Strategies.Simbolos;
using RoadMarking.Strategies.Transversais;
using RoadMarking.UI.ViewModels;
using RoadMarking.UI.ViewModels.Quantity;
using Xunit;

namespace RenreBex.Tests.RoadMarking
{
    /// <summary>RMB_QUANTITATIVOS after its window closes, on markings the strategies applied; CALDEBEX_MATERIAIS's view model.</summary>
    [Collection("Drawing")]
    public class QuantityTests
    {
        /// <summary>An LFO-1 line, an FTP-1 crossing with two retention lines, an arrow and a MAC box.</summary>
        private static MarkingDrawing Marked()
        {
            var drawing = new MarkingDrawing();
            var line = new Lfo1Marking();
            // The alignment's two vertices (0,0) and (100,0), with zero bulge, make a straight 100
            // m axis from station 0, and the config covers stations 0 to 100; the first test
            // expects "100.00" as this line's length.
            Civil3DService.ApplyMarking(line, drawing.Alignment(0, 0, 0, 0, 100, 0, 0), MarkingDrawing.Config(line, 0, 100));
            var crossing = new Ftp1Marking();
            // A crossing from (10,0) to (10,7) is 7 m across, which is the LRE length of 7.00 that
            // the table test expects.
            MarkingConfig config = TransversalTests.TwoPoints(crossing, 10, 0, 10, 7);
            // With retention on, the crossing also yields the LRE rows, which the table reports
            // with Qtd 2.
            config.HasRetention = true;
            Civil3DService.ApplyMarking(crossing, ObjectId.Null, config);
            SymbolTests.Insert(new RightTurnArrowStrategy(), "Modelo 1 (5,00m)", "V <= 60 km/h", "50,3", "0");
            var box = new MacMarking();
            // The box is drawn at x = 70, clear of the crossing at x = 10 and of the arrow at
            // (50,3).
            Civil3DService.ApplyMarking(box, ObjectId.Null, TransversalTests.TwoPoints(box, 70, 0, 70, 7));
            return drawing;
        }

        /// <summary>What QuantitativosCommand.Run does once its window asked for the table: selection (Enter takes all), read, filter, sum, export.</summary>
        private static Table Quantify(MarkingDrawing drawing, QuantitativosViewModel vm, string selection, string point)
        {
            // The answers are consumed in the order the prompts come: first the selection, then
            // the table's insertion point, which the first test finds again as the table position.
            Editor ed = drawing.Drawing.Document.Editor;
            ed.Answers.Enqueue(selection);
            ed.Answers.Enqueue(point);
            // An empty answer stands for Enter, so Status is not OK and the else branch below
            // collects every entity in model space.
            PromptSelectionResult selRes = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nSelecione as sinalizações para o quantitativo (ou pressione Enter para todas):" });
            var objectIds = new ObjectIdCollection();
            using (var tr = drawing.Drawing.Database.TransactionManager.StartTransaction())
            {
                if (selRes.Status == PromptStatus.OK) foreach (var id in selRes.Value.GetObjectIds()) objectIds.Add(id);
                else foreach (var id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(drawing.Drawing.Database), OpenMode.ForRead)) objectIds.Add(id);
                // An item is kept only if its own category's switch is on; an item whose category
                // matches none of the four is dropped.
                List<QuantityItem> items = new CadDataReader().ExtractQuantities(tr, objectIds).Where(i =>
                    (vm.IncludeLongitudinais && i.Category == QuantityCategory.Longitudinal) ||
                    (vm.IncludeTransversais && i.Category == QuantityCategory.Transversal) ||
                    (vm.IncludeSimbolos && i.Category == QuantityCategory.Symbol) ||
                    (vm.IncludeZebrados && i.Category == QuantityCategory.Zebra)).ToList();
                // Items are aggregated by QuantityCalculator before export, so the table gets
                // summed rows rather than one row per block.
                new AutoCadTableExporter().Export(vm.TableTitle, vm.SelectedStyle, new QuantityCalculator().AggregateItems(items), vm.Settings);
                // Commit keeps what the exporter added; a disposed transaction that was not
                // committed discards its changes.
                tr.Commit();
            }
            // Single expects exactly one table, which holds because each test starts from a new
            // MarkingDrawing.
            return drawing.Drawing.All<Table>().Single();
        }

        /// <summary>
        /// Rows outer and columns inner, so cells[r][c] is the text of row r, column c.
        /// </summary>
        private static string[][] Cells(Table table) =>
            Enumerable.Range(0, table.Rows.Count).Select(r => Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString).ToArray()).ToArray();

        [Fact]
        public void Quantities_SumTheMarkingsByTypeIntoATableAtThePickedPoint()
        {
            MarkingDrawing drawing = Marked();
            var vm = new QuantitativosViewModel();

            // "" takes every marking, and "0,-20" places the table below the drawing.
            Table table = Quantify(drawing, vm, "", "0,-20");

            Assert.Equal(new Autodesk.AutoCAD.Geometry.Point3d(0, -20, 0), table.Position);
            string[][] cells = Cells(table);
            // Row 0 holds the title and row 1 the headers; the data rows start at row 2, in the
            // alphabetical order of their types.
            Assert.Equal("Tabela de Quantitativos", cells[0][0]);
            Assert.Equal(new[] { "ID", "Tipo", "Comprimento", "Largura", "Cadência", "Área", "Cor", "Material", "Qtd", "Situação", "Tacha" }, cells[1]);
            Assert.Equal(new[] { "FTP-1", "LFO-1", "LRE", "MAC", "Seta Direcional à Direita" }, cells.Skip(2).Select(row => row[1]));
            // The area 15.00 is the 100.00 m length times the 0.15 m width.
            Assert.Equal(new[] { "LFO-1", "100.00", "0.15", "", "15.00", "Amarela", "Tinta Acrílica", "1", "", "Não" }, cells[3].Skip(1));
            // The area 2.80 equals 7.00 × 0.40, while Qtd counts both retention lines.
            Assert.Equal(new[] { "LRE", "7.00", "0.40", "", "2.80", "Branca", "Tinta Acrílica", "2", "", "Não" }, cells[4].Skip(1));
            Assert.Equal("14.40", cells[2][5]);
            // A symbol has no length, so it shows 0.00; its area of 1.79 is its outline's area, as
            // checked in SymbolTests.
            Assert.Equal(new[] { "Seta Direcional à Direita", "0.00", "1.50", "", "1.79", "Branca" }, cells[6].Skip(1).Take(6));
        }

        [Fact]
        public void Quantities_CategoriesFollowTheStrategiesThatDrewThem()
        {
            var drawing = new MarkingDrawing();
            ObjectId axis = drawing.Alignment(0, 0, 0, 0, 100, 0, 0);
            // Both line strategies use the same axis and station range, so each one adds its own
            // block.
            foreach (IMarkingStrategy strategy in new IMarkingStrategy[] { new MciMarking(), new MfrMarking() })
                Civil3DService.ApplyMarking(strategy, axis, MarkingDrawing.Config(strategy, 0, 100));
            foreach (IMarkingStrategy arrow in new IMarkingStrategy[] { new LeftReturnArrowStrategy(), new StraightLeftArrowStrategy(), new SipSymbolStrategy() })
                SymbolTests.Insert(arrow, "Modelo 1 (5,00m)", "V <= 60 km/h", "50,3", "0");
            var box = new MacMarking();
            Civil3DService.ApplyMarking(box, ObjectId.Null, TransversalTests.TwoPoints(box, 70, 0, 70, 7));

            using (var tr = drawing.Drawing.Database.TransactionManager.StartTransaction())
            {
                var ids = new ObjectIdCollection(drawing.Blocks().Select(b => b.ObjectId).ToArray());
                // ToDictionary throws if two items share a Tipo, so this also requires one item
                // for each marking type here.
                var categories = new CadDataReader().ExtractQuantities(tr, ids).ToDictionary(i => i.Tipo, i => i.Category);
                Assert.Equal(QuantityCategory.Longitudinal, categories["MCI"]);
                Assert.Equal(QuantityCategory.Longitudinal, categories["MFR"]);
                Assert.Equal(QuantityCategory.Symbol, categories["Retorne à Esquerda"]);
                Assert.Equal(QuantityCategory.Symbol, categories["Siga em Frente ou Vire à Esquerda"]);
                Assert.Equal(QuantityCategory.Symbol, categories["Símbolo R-2 (Dê a Preferência)"]);
                Assert.Equal(QuantityCategory.Zebra, categories["MAC"]);
            }
        }

        [Fact]
        public void Quantities_CategorySwitchesAndColumnSwitchesTrimTheTable()
        {
            MarkingDrawing drawing = Marked();
            // Turning off transversals and zebras drops FTP-1, LRE and MAC, which leaves the line
            // and the arrow.
            var vm = new QuantitativosViewModel { IncludeTransversais = false, IncludeZebrados = false };
            vm.Settings.ShowID = false;
            vm.Settings.ShowCadencia = false;
            vm.Settings.ShowSituacao = false;
            vm.Settings.ShowTacha = false;

            string[][] cells = Cells(Quantify(drawing, vm, "", "0,-20"));

            // With ID hidden, Tipo moves to column 0, which is why the next assertion reads
            // row[0].
            Assert.Equal(new[] { "Tipo", "Comprimento", "Largura", "Área", "Cor", "Material", "Qtd" }, cells[1]);
            Assert.Equal(new[] { "LFO-1", "Seta Direcional à Direita" }, cells.Skip(2).Select(row => row[0]));
        }

        [Fact]
        public void Quantities_PickedMarkingsOnly()
        {
            MarkingDrawing drawing = Marked();
            // The arrow is found by its property set, because the block name is shared by the
            // markings.
            BlockReference arrow = drawing.Blocks().Single(b => drawing.Properties(b)["01 - Tipo (MBST)"].Equals("Seta Direcional à Direita"));

            // The arrow's handle answers the selection prompt, so only that block goes to the
            // reader.
            string[][] cells = Cells(Quantify(drawing, new QuantitativosViewModel(), arrow.Handle.ToString(), "0,-20"));

            Assert.Equal(new[] { "Seta Direcional à Direita" }, cells.Skip(2).Select(row => row[1]));
            // The ID column holds the block's handle as text.
            Assert.Equal(arrow.Handle.ToString(), cells[2][0]);
        }

        [Fact]
        public void QuantitySettings_SavedSwitchesAreReadBack()
        {
            var vm = new QuantitativosViewModel();
            try
            {
                vm.Settings.ShowMaterial = false;
                vm.SaveSettings();

                // A new view model has to load the saved value, which shows that SaveSettings
                // persisted it.
                Assert.False(new QuantitativosViewModel().Settings.ShowMaterial);
            }
            finally
            {
                // This restores the default so that other tests, which build new view models, see
                // Material shown again.
                vm.Settings.ShowMaterial = true;
                vm.SaveSettings();
            }
        }

        /// <summary>The strategies MarkingFactory.LoadStrategies finds on Windows: under Mono the assembly's WPF types don't load, so its GetTypes throws.</summary>
        internal static void LoadStrategies()
        {
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types fail to load; the
            // exception's Types array has null in their places, so only the non-null types are
            // kept.
            try { types = typeof(MarkingFactory).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            // This writes the private static _strategies field directly: concrete IMarkingStrategy
            // types under RoadMarking.Strategies namespaces, each built with its parameterless
            // constructor.
            typeof(MarkingFactory).GetField("_strategies", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, types
                .Where(t => t.Namespace != null && t.Namespace.StartsWith("RoadMarking.Strategies") && typeof(IMarkingStrategy).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IMarkingStrategy)Activator.CreateInstance(t)).ToList());
        }

        [Fact]
        public void MaterialManager_AddedAndRemovedMaterialsAreKeptAcrossAReload()
        {
            LoadStrategies();
            const string material = "Termoplástico Extrudado";
            // The spaces around the name test trimming, since the reloaded list is expected to
            // hold the bare name.
            var manager = new MaterialManagerViewModel { NewMaterialName = " " + material + " " };

            manager.SaveNewMaterialCommand.Execute(null);

            var reloaded = new MaterialManagerViewModel();
            Assert.Contains(material, reloaded.Materials);
            // Assert.Same requires each strategy row to share the manager's own Materials
            // collection, not a copy of it.
            Assert.Same(reloaded.Materials, reloaded.CategoryGroups.First().Strategies.First().AvailableMaterials);
            reloaded.RemoveMaterialCommand.Execute(material);
            // A third view model checks that the removal was saved too, not just made in memory.
            Assert.DoesNotContain(material, new MaterialManagerViewModel().Materials);
        }

        [Fact]
        public void MaterialManager_SavedMappingGoesIntoTheNextMarking()
        {
            LoadStrategies();
            var manager = new MaterialManagerViewModel();
            // Single fails unless exactly one strategy row across all groups is named LRE.
            StrategyMaterialViewModel lre = manager.CategoryGroups.SelectMany(g => g.Strategies).Single(s => s.StrategyName == "LRE");
            try
            {
                lre.SelectedMaterial = "Termoplástico";
                manager.SaveMappingsCommand.Execute(null);

                var drawing = new MarkingDrawing();
                var crossing = new Ftp1Marking();
                MarkingConfig config = TransversalTests.TwoPoints(crossing, 10, 0, 10, 7);
                config.HasRetention = true;
                Civil3DService.ApplyMarking(crossing, ObjectId.Null, config);

                // Materials are grouped by type, so both retention lines fall under one key.
                var materials = drawing.Blocks().Select(drawing.Properties).ToLookup(p => p["01 - Tipo (MBST)"], p => p["02 - Material"]);
                // Both retention lines take the saved mapping, while the crossing keeps its
                // default material.
                Assert.Equal(new[] { "Termoplástico", "Termoplástico" }, materials["Linha de Retenção"]);
                Assert.Equal(new[] { "Tinta Acrílica" }, materials["FTP-1"]);
            }
            finally
            {
                // The default mapping is saved back even if an assertion failed, so later markings
                // are not affected.
                lre.SelectedMaterial = "Tinta Acrílica";
                manager.SaveMappingsCommand.Execute(null);
            }
        }
    }
}
