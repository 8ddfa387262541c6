/*
 * Registers an AutoCAD command that lets the user pick a symbol marking in a modal window and then
 * place it again and again. Strategies come from MarkingFactory, and only those whose category
 * starts with "Símbolos" go to SymbolViewModel, which is shown in SymbolView. After the user
 * confirms, a loop asks for a point, drags a SymbolJig to get the rotation, builds a MarkingConfig
 * and passes it to Civil3DService.ApplyMarking. The loop ends as soon as either prompt does not
 * return OK, for example on ESC.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.ViewModels;
using RoadMarking.UI.Views;
using System.ComponentModel;

namespace RoadMarking.Commands
{
    public class SymbolCommands
    {
        [CommandMethod("RenreBex", "ABIM_SIMBOLOS", CommandFlags.Modal)]
        public void ShowSymbolPalette()
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            // Runs on every call of this command, unlike SINAL_TRANSVERSAL, which loads only when
            // the factory list is empty.
            MarkingFactory.LoadStrategies();
            var allMarkings = MarkingFactory.GetAllMarkings().Where(s => s.Category.StartsWith("Símbolos")).ToList();

            if (!allMarkings.Any())
            {
                ed.WriteMessage("\n[RenreBex] Nenhuma estratégia de Símbolos encontrada.\n");
                return;
            }

            SymbolViewModel vm = new SymbolViewModel(allMarkings);
            SymbolView view = new SymbolView
            {
                DataContext = vm
            };

            // ShowModalWindow blocks until the window closes, so Confirmed and SelectedStrategy
            // are read only after the user has finished choosing.
            Application.ShowModalWindow(view);

            if (vm.Confirmed && vm.SelectedStrategy != null)
            {
                // One lock covers the whole loop, so every insertion made in this run happens
                // under the same document lock.
                using (doc.LockDocument())
                {
                    while (true)
                    {
                        // 1. Pedir o ponto de inserção
                        PromptPointOptions ppo = new PromptPointOptions("\nSelecione o ponto de inserção do símbolo (ou ESC para sair): ");
                        PromptPointResult ppr = ed.GetPoint(ppo);
                        // Any status other than OK ends the loop before anything is drawn for this
                        // pass.
                        if (ppr.Status != PromptStatus.OK) break;
                        Autodesk.AutoCAD.Geometry.Point3d p1 = ppr.Value;

                        // 2. Desenhar o JIG para pedir a rotação
                        SymbolJig jig = new SymbolJig(p1, vm.SelectedStrategy.DisplayName, vm.ArrowModel, vm.SipSpeedLimit);
                        // Drag drives the jig's Sampler and WorldDraw; once it returns OK,
                        // jig.Rotation holds the last sampled angle in radians.
                        PromptResult pr = ed.Drag(jig);
                        if (pr.Status != PromptStatus.OK) break;

                        double rotation = jig.Rotation;

                        // Settings are loaded again for each insertion, and the material is looked
                        // up by the strategy's display name, with the strategy default as
                        // fallback.
                        var settings = MarkingMaterialManager.Load();
                        string material = settings.GetMaterialForStrategy(vm.SelectedStrategy.DisplayName, vm.SelectedStrategy.DefaultMaterial);

                        // Only one point is picked in this mode, so Point2 repeats Point1 and the
                        // direction comes from InsertionAngle. Width, dash length and colour are
                        // the strategy defaults.
                        MarkingConfig config = new MarkingConfig
                        {
                            Mode = InsertionMode.ByPointAndAngle,
                            Point1 = p1,
                            Point2 = p1,
                            InsertionAngle = rotation,
                            ColorIndex = vm.SelectedStrategy.DefaultColorIndex,
                            ColorName = vm.SelectedStrategy.DefaultColorName,
                            ArrowModel = vm.ArrowModel,
                            SipSpeedLimit = vm.SipSpeedLimit,
                            ProjectToSurface = vm.ProjectToSurface,
                            TargetSurfaceId = vm.SelectedSurface?.Id ?? ObjectId.Null,
                            Material = material,
                            Width = vm.SelectedStrategy.DefaultWidth,
                            DashLength = vm.SelectedStrategy.DefaultDashLength
                        };

                        // A failed insertion is reported and the loop continues, so one error does
                        // not end the placing session.
                        try
                        {
                            RoadMarking.Infrastructure.Civil3D.Civil3DService.ApplyMarking(
                                vm.SelectedStrategy,
                                ObjectId.Null,
                                config
                            );
                            ed.WriteMessage($"\n[RenreBex] Símbolo '{vm.SelectedStrategy.DisplayName}' inserido com sucesso.\n");
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n[RenreBex] Erro ao inserir símbolo: {ex.Message}\n");
                        }
                    }
                }
            }
        }
    }
}
