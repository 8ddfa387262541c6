/*
 * Opens the material manager as a modal window. Each run builds a new view model and passes it to
 * the view's constructor, and the command returns when the window closes.
 */
using Autodesk.AutoCAD.Runtime;
using RoadMarking.UI.Views;
using RoadMarking.UI.ViewModels;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RoadMarking.Commands
{
    public class MaterialCommands
    {
        [CommandMethod("CALDEBEX_MATERIAIS")]
        public void ShowMaterialManager()
        {
            var vm = new MaterialManagerViewModel();
            var view = new MaterialManagerView(vm);

            AcAp.ShowModalWindow(view);
        }
    }
}
