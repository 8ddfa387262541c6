/*
 * Builds a quantity table from road-marking objects in three stages. A modal dialog collects the
 * options, and the command asks for a selection only if the dialog's generate action fired. The
 * chosen entities, or all of model space, are read into quantity items and filtered by the
 * dialog's category checkboxes. The filtered items are then aggregated and handed to the table
 * exporter along with the dialog's title, style and field settings.
 */
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RoadMarking.Core.Quantities;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.UI.Views.Quantity;
using RoadMarking.UI.ViewModels.Quantity;

namespace RoadMarking.Commands
{
    public class QuantitativosCommand
    {
        [CommandMethod("RMB_QUANTITATIVOS")]
        public void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            var vm = new QuantitativosViewModel();
            bool generated = false;
            // The action only records that the user asked for a table. The real work happens after
            // the modal dialog returns, when the view model's settings are read.
            vm.GenerateTableAction = (configViewModel) =>
            {
                generated = true;
                return;
            };

            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new QuantitativosView(vm));


            if (!generated) return;

            // Selection
            PromptSelectionResult selRes = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nSelecione as sinalizações para o quantitativo (ou pressione Enter para todas):"
            });

            ObjectIdCollection objectIds = new ObjectIdCollection();
            // Any status other than OK, whether Enter on an empty selection or a cancelled prompt,
            // falls through to taking every object in model space.
            if (selRes.Status == PromptStatus.OK)
            {
                foreach (var id in selRes.Value.GetObjectIds()) objectIds.Add(id);
            }
            else
            {
                // Select all in ModelSpace
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    foreach (var id in ms) objectIds.Add(id);
                    tr.Commit();
                }
            }

            if (objectIds.Count == 0)
            {
                ed.WriteMessage("\nNenhum objeto selecionado.");
                return;
            }

            // Reading, filtering and aggregation share this transaction. The exporter then asks
            // for the insertion point and writes the table itself.
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var reader = new CadDataReader();
                var allItems = reader.ExtractQuantities(tr, objectIds);

                // Filter by Checkboxes
                var filteredItems = allItems.Where(i =>
                    (vm.IncludeLongitudinais && i.Category == Core.Models.Quantity.QuantityCategory.Longitudinal) ||
                    (vm.IncludeTransversais && i.Category == Core.Models.Quantity.QuantityCategory.Transversal) ||
                    (vm.IncludeSimbolos && i.Category == Core.Models.Quantity.QuantityCategory.Symbol) ||
                    (vm.IncludeZebrados && i.Category == Core.Models.Quantity.QuantityCategory.Zebra)
                ).ToList();

                var calculator = new QuantityCalculator();
                var aggregated = calculator.AggregateItems(filteredItems);

                if (aggregated.Count == 0)
                {
                    ed.WriteMessage("\nNenhum objeto corresponde aos filtros.");
                    tr.Commit();
                    return;
                }

                var exporter = new AutoCadTableExporter();
                exporter.Export(vm.TableTitle, vm.SelectedStyle, aggregated, vm.Settings);

                tr.Commit();
            }

            ed.WriteMessage("\nTabela de quantitativos gerada com sucesso!");
        }
    }
}
