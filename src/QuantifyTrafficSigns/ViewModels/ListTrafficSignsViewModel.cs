using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using RenreBex.Tools.Core.UI;

namespace QuantifyTrafficSigns.ViewModels
{
    /// <summary>One traffic sign found in the selection: its block's name and how many times it stands.</summary>
    public class TrafficSignItem
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Lists the traffic signs (block references, by their block's name, a dynamic block's own) among the objects the user selects in the
    /// drawing, with their quantities. The window is hidden while the user selects and shown again after.
    /// </summary>
    public class ListTrafficSignsViewModel : ViewModelBase
    {
        public ObservableCollection<TrafficSignItem> Signs { get; } = new ObservableCollection<TrafficSignItem>();

        public Action HideWindowAction { get; set; }
        public Action ShowWindowAction { get; set; }

        public ICommand SelectSignsCommand { get; }

        public ListTrafficSignsViewModel()
        {
            SelectSignsCommand = new RelayCommand(_ => SelectSigns());
        }

        private void SelectSigns()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            HideWindowAction?.Invoke();
            try
            {
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") });
                var options = new PromptSelectionOptions { MessageForAdding = "\nSelecione as placas: " };
                PromptSelectionResult result = doc.Editor.GetSelection(options, filter);
                if (result.Status != PromptStatus.OK) return;

                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var signs = result.Value
                        .Select(selected => tr.GetObject(selected.ObjectId, OpenMode.ForRead))
                        .OfType<BlockReference>()
                        .GroupBy(block => block.IsDynamicBlock
                            ? ((BlockTableRecord)tr.GetObject(block.DynamicBlockTableRecord, OpenMode.ForRead)).Name
                            : block.Name)
                        .OrderBy(group => group.Key);

                    Signs.Clear();
                    foreach (var group in signs)
                        Signs.Add(new TrafficSignItem { Name = group.Key, Quantity = group.Count() });
                    tr.Commit();
                }
            }
            finally
            {
                ShowWindowAction?.Invoke();
            }
        }
    }
}
