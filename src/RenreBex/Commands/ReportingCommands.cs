/*
 * Builds and shows a modal WPF report manager, but only for an authenticated session. Extractors
 * feed the document service used by the manager, while token providers, exporters and generation
 * strategies go to both the manager and the editor view models. One host window swaps its content
 * between the manager view and an editor view, and closures share the repositories, engine and
 * services between them. Export picks a provider by object type, then a strategy for that
 * provider, loads the format settings, and writes either one merged document or one file per
 * selected item.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Reporting.Civil3D.Extractors;
using Reporting.Services;
using Reporting.Storage;
using Reporting.TemplateEngine;
using Reporting.Views;
using Reporting.ViewModels;
using Reporting.Providers;
using Reporting.Export;
using Reporting.Models;
using Reporting.Generation.Estrategies;

namespace RenreBex.Commands
{
    public class ReportingCommands
    {
        /// <summary>
        /// Entry point for the command; without authentication it returns before anything is built.
        /// </summary>
        [CommandMethod("RENREBEX_RELATORIOS")]
        public void OpenReportManager()
        {
            if (!Core.RenreBexSession.IsAuthenticated())
                return;

            ShowReportWindow();
        }

        /// <summary>
        /// Each run of the command creates new extractors, providers, exporters, services and
        /// window, which live only as long as the modal window stays open.
        /// </summary>
        private void ShowReportWindow()
        {
            // 1. DEFINIÇÃO DOS EXTRATORES (Back-end)
            var extractors = new ICivilObjectExtractor[]
            {
                new AlignmentExtractor(),
                new TinSurfaceExtractor(),
                new VolumeSurfaceExtractor(),
                new NetworkExtractor()
            };

            // 2. DEFINIÇÃO DOS PROVIDERS (Lista de itens)
            var providers = new ICivilObjectTokenProvider[]
            {
                new AlignmentTokenProvider(),
                new TinSurfaceTokenProvider(),
                new TinVolumeSurfaceTokenProvider(),
                new NetworkTokenProvider()
            };

            // 3. DEFINIÇÃO DOS EXPORTADORES (PDF/Word)
            var exporters = new IReportExporter[]
            {
                new PdfReportExporter(),   // Sua classe PDF
                new WordReportExporter(),  // Sua classe Word
                new HtmlReportExporter(),
                new ExcelReportExporter()
            };

            // 4. DEFINIÇÃO DOS GERADORES (Que casam os Providers com o Template)
            var strategies = new IReportGenerationStrategy[]
            {
                new SurfaceReportStrategy(),
                new NetworkReportStrategy(),
                new AlignmentReportStrategy()
            };

            // 4. JANELA
            var hostWindow = new Window
            {
                Title = "RenreBex - Gerenciador de Relatórios",
                Width = 1100,
                Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            
            // 5. SERVIÇO E MANAGER VM
            var civilDocService = new CivilDocumentService(extractors);

            // The same template repository goes to both the manager and every editor, so templates
            // saved in the editor can appear in the manager after RefreshTemplates.
            var repo = new FileTemplateRepository("RenreBex");
            var engine = new FlowDocTemplateEngine();           // Seu novo motor
            var settingsRepo = new XmlSettingsRepository();  // 🆕 Repositório de Settings
            var dialogService = new WindowsDialogService();  // 🆕 Dialog Service (Strategy Pattern)  
            var civilDataService = new CivilDataService();     // 🆕 Serviço Civil 3D
            

            // These start as null so the closures below can capture them; they are assigned
            // further down, and the lambdas read the current values when they run.
            ReportManagerView managerView = null;
            ReportManagerViewModel managerVM = null;

            // Returns from the editor to the manager: it reloads the template list so edits show
            // up, then restores the manager content and title, and does nothing while no manager
            // view exists.
            Action goBackAction = () =>
            {
                if (managerView != null)
                {
                    managerVM?.RefreshTemplates();
                    hostWindow.Content = managerView;
                    hostWindow.Title = "RenreBex - Gerenciador de Relatórios";
                }
            };

            // --- AÇÃO A: ABRIR EDITOR (COM CONTEXTO DE OBJETO) ---
            Action<string, List<CivilObjectItem>, ReportTemplate> openEditorAction = (objectType, selectedItems, template) =>
            {
                // Every time the editor opens it gets a new view model, given goBackAction so it
                // can switch the window back.
                var editorVM = new TemplateEditorViewModel(
                    providers,
                    exporters,
                    strategies,
                    repo,
                    engine,
                    dialogService,
                    civilDataService,
                    settingsRepo,
                    goBackAction
                );
                // The object type and selected items are set before the view is bound, so the
                // editor starts with that context.
                editorVM.SetSelectedContext(objectType, selectedItems);

                var editorView = new TemplateEditorView { DataContext = editorVM };
                hostWindow.Content = editorView;
                hostWindow.Title = $"RenreBex - Editando Template ({objectType})";

                if (template != null)
                {
                    // Loading an existing template is queued at ContextIdle priority, so it runs
                    // after pending higher-priority dispatcher work such as laying out the new
                    // editor content; with a null template the editor opens without one.
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() => editorVM.LoadExistingTemplate(template)),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            };

            // --- AÇÃO B: EXPORTAR (COMPARTILHADO COM MANAGER E EDITOR) ---
            Action<string, List<CivilObjectItem>, ReportTemplate, IReportExporter, bool> exportAction =
                (objectType, selectedItems, template, exporter, mergeReports) =>
                {
                    // Any exception in generation or export ends up in a single error dialog
                    // instead of leaving the command.
                    try
                    {
                        // The first provider whose CanHandle accepts the type is used, so array
                        // order settles overlaps; if none matches, the method returns with no
                        // message.
                        var provider = providers.FirstOrDefault(p => p.CanHandle(objectType));
                        if (provider == null)
                            return;

                        // A strategy is matched against the provider, not against the object type.
                        var strategy = strategies.FirstOrDefault(s => s.CanHandle(provider));
                        if (strategy == null)
                        {
                            dialogService.ShowError(
                                "Nenhuma estratégia de geração encontrada para este objeto.",
                                "Erro");
                            return;
                        }

                        // Settings are loaded once per export and reused for every item.
                        var formatSettings = settingsRepo.Load();
                        string ext = exporter.DefaultExtension;

                        // In merge mode all items go into one file; otherwise each item gets its
                        // own file.
                        if (mergeReports)
                        {
                            // The suggested name holds the template name plus a timestamp to the
                            // minute.
                            string defaultName = $"Relatório_Mesclado_{template.Name}_{DateTime.Now:yyyyMMdd_HHmm}{ext}";

                            string finalPath = dialogService.ShowSaveFileDialog(
                                "Salvar relatório", $"{exporter.Name}|*{ext}", ext, defaultName);
                            if (string.IsNullOrEmpty(finalPath))
                                return;

                            // Stays null until the first item produces a document, which then
                            // becomes the container for the others.
                            System.Windows.Documents.FlowDocument mergedDoc = null;
                            int processedCount = 0;

                            foreach (var itemToProcess in selectedItems)
                            {
                                // Objects are fetched one item at a time, so each Generate call
                                // gets a single-object list and returns that item's document.
                                var objDataList = civilDataService.GetObjects(new List<CivilObjectItem> { itemToProcess });

                                var doc = strategy.Generate(provider, engine, template.FlowDocumentXaml, objDataList, formatSettings);
                                // Items whose document comes back null are skipped and not
                                // counted.
                                if (doc != null)
                                {
                                    if (mergedDoc == null)
                                    {
                                        mergedDoc = doc;
                                    }
                                    else
                                    {
                                        // A blank paragraph with 20-unit top and bottom margins
                                        // separates each appended item from the one before.
                                        var separator = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("\n"));
                                        separator.Margin = new Thickness(0, 20, 0, 20);
                                        mergedDoc.Blocks.Add(separator);

                                        // The blocks are copied and removed from their source
                                        // first, because a WPF Block can belong to only one
                                        // FlowDocument, and moving them while enumerating
                                        // doc.Blocks would change that collection.
                                        var blocks = doc.Blocks.ToList();
                                        doc.Blocks.Clear();
                                        foreach (var block in blocks)
                                            mergedDoc.Blocks.Add(block);
                                    }
                                    // For example, with three items where one yields null, the
                                    // message reports 2.
                                    processedCount++;
                                }
                            }

                            // If no item produced a document, nothing is written and no message is
                            // shown.
                            if (mergedDoc != null)
                            {
                                exporter.Export(mergedDoc, finalPath);
                                if (dialogService.AskQuestion($"Relatório mesclado gerado com {processedCount} itens!\n\nDeseja abrir a pasta?", "RenreBex"))
                                    dialogService.OpenFolder(finalPath);
                            }
                        }
                        else
                        {
                            // Suggests "Lote_" plus the template name; the name the user picks
                            // becomes the prefix for every file.
                            string prefix = "Lote_" + template.Name;
                            string defaultName = prefix + ext;

                            string finalPath = dialogService.ShowSaveFileDialog(
                                "Escolha a pasta de destino e o Prefixo do arquivo", $"{exporter.Name}|*{ext}", ext, defaultName);
                            if (string.IsNullOrEmpty(finalPath))
                                return;

                            // Only the folder and the name without extension are kept from the
                            // chosen path; the file itself is written only if an item's name
                            // produces that exact path.
                            string dir = Path.GetDirectoryName(finalPath);
                            string filePrefix = Path.GetFileNameWithoutExtension(finalPath);

                            int count = 0;
                            // Follows the last file written so the folder that gets opened is one
                            // that was actually used.
                            string lastPath = finalPath;

                            foreach (var itemToProcess in selectedItems)
                            {
                                var objDataList = civilDataService.GetObjects(new List<CivilObjectItem> { itemToProcess });

                                var doc = strategy.Generate(provider, engine, template.FlowDocumentXaml, objDataList, formatSettings);
                                if (doc != null)
                                {
                                    // Invalid file name characters act as split points and are
                                    // replaced by "_", so an item named "Eixo/1" with prefix
                                    // "Lote_Base" and extension ".pdf" becomes
                                    // Lote_Base_Eixo_1.pdf.
                                    string safeName = string.Join("_", itemToProcess.Name.Split(Path.GetInvalidFileNameChars()));
                                    string savePath = Path.Combine(dir, $"{filePrefix}_{safeName}{ext}");

                                    exporter.Export(doc, savePath);
                                    count++;
                                    lastPath = savePath;
                                }
                            }

                            // When no document was produced, the batch ends with no message.
                            if (count > 0)
                            {
                                if (dialogService.AskQuestion($"{count} relatórios gerados em lote com sucesso!\n\nDeseja abrir a pasta?", "RenreBex"))
                                    dialogService.OpenFolder(lastPath);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Only the exception message is shown; the rest of the batch after the
                        // failing item is not processed.
                        dialogService.ShowError("Erro na exportação:\n" + ex.Message, "Erro");
                     }

                };

                                   
            // The manager receives the export as a lambda that forwards to exportAction, the same
            // closure the editor path relies on.
            managerVM = new ReportManagerViewModel(
                civilDocService,
                repo,
                providers,
                exporters,
                openEditorAction,
                (objectType, selectedItems, template, exporter, mergeReports) =>
                    exportAction(objectType, selectedItems, template, exporter, mergeReports)
            );
            // The manager view is the first content shown; openEditorAction and goBackAction
            // switch to other content later.
            managerView = new ReportManagerView { DataContext = managerVM };
            hostWindow.Content = managerView;

            // ShowModalWindow blocks the command until the user closes the window.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(hostWindow);
        }
    }
}
