/*
 * Two Civil 3D commands share a template store keyed by surface type name. EDITAR_TEMPLATE loads
 * the template for a chosen type into a modeless editor window and saves it when the window
 * closes. GERAR_RELATORIO_SUPERFICIE reads values from a picked TIN or TIN volume surface and
 * exports them through that type's saved template as PDF or Word. The report finds a template only
 * when the type name from GetSurfaceTypeName matches a keyword the editor saved under.
 */
using System;
using System.IO;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using FenlaTix.Tools.SurfaceReport.Services;
using FenlaTix.Tools.SurfaceReport.Strategies.Attributes;
using FenlaTix.Tools.SurfaceReport.Strategies.Export;
using FenlaTix.Tools.SurfaceReport.ViewModel;
using FenlaTix.Tools.SurfaceReport.View;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace FenlaTix.Tools.SurfaceReport.Commands
{
    public sealed class SurfaceReportCommands
    {
        [CommandMethod("EDITAR_TEMPLATE")]
        public void EditarTemplate()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            // Perguntar qual template editar
            var pko = new PromptKeywordOptions("\nSelecione o tipo de superfície para o template:");
            // These keyword strings become the storage key, so they have to equal the names the
            // value service reports for each surface type.
            pko.Keywords.Add("TinSurface");
            pko.Keywords.Add("TinVolumeSurface");
            pko.Keywords.Default = "TinSurface";

            var pkr = ed.GetKeywords(pko);
            if (pkr.Status != PromptStatus.OK)
                return;

            string surfaceType = pkr.StringResult;

            // Serviços
            var storage = new TemplateStorageService("FenlaTix");
            var doc1 = storage.LoadOrCreate(surfaceType);

            var p1 = new TinSurfaceAttributeProvider();
            var p2 = new TinVolumeSurfaceAttributeProvider();

            // Both attribute providers are given to the factory, and the view model picks one
            // through SelectedSurfaceType.
            var factory = new AttributeProviderFactory(new IAttributeProviderStrategy[]
            {
                p1, p2
            });

            var vm = new TemplateEditorViewModel(factory)
            {
                SelectedSurfaceType = surfaceType,
                TemplateDocument = doc1
            };

            var win = new Window
            {
                DataContext = vm,
                Content = new TemplateEditorView(),
                Title = $"Editor de Template - {surfaceType}",
                Width = 1320,
                Height = 740
            };

            // Saving on close writes whatever TemplateDocument holds at that moment; any error
            // from Save is shown to the user in an alert.
            win.Closed += (_, __) =>
            {
                try { storage.Save(surfaceType, vm.TemplateDocument); }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Erro ao salvar template {surfaceType}: {ex.Message}");
                }
            };

            // The window is modeless, so the command returns at once; the Closed handler above is
            // the only point where the template is written.
            Application.ShowModelessWindow(win);
        }

        [CommandMethod("GERAR_RELATORIO_SUPERFICIE")]
        public void GerarRelatorioSuperficie()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // 1) Selecionar superfície
            var peo = new PromptEntityOptions("\nSelecione uma superfície (TIN ou Volume): ");
            peo.SetRejectMessage("\nEntidade inválida.");
            // exactMatch makes the prompt accept only these two classes and not types derived from
            // them.
            peo.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.TinSurface), exactMatch: true);
            peo.AddAllowedClass(typeof(Autodesk.Civil.DatabaseServices.TinVolumeSurface), exactMatch: true);

            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            // 2) Perguntar formato
            var format = AskFormat(ed);
            if (format == null) return;

            // 3) Pergunta onde salvar (nome do arquivo)
            var outPath = AskOutputPath(ed, format);
            if (outPath == null) return;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dboSurface = tr.GetObject(per.ObjectId, OpenMode.ForRead);

                var valueService = new CivilSurfaceValueService();

                string surfaceType = valueService.GetSurfaceTypeName(dboSurface);

                var storage = new TemplateStorageService("FenlaTix");
                var doc1 = storage.LoadOrCreate(surfaceType);

                // The report runs only if a template for this type has been saved before;
                // otherwise it tells the user to run the editor command first. The transaction is
                // then disposed without committing, and since the surface was only read, nothing
                // is lost.
                if (!storage.Exists(surfaceType))
                {
                    ed.WriteMessage($"\nNão existe template salvo para {surfaceType}. Rode EDITAR_TEMPLATE primeiro.");
                    return;
                }

                // 5) Extrair valores reais da superfície 
                var values = valueService.ExtractValues(dboSurface);

                ed.WriteMessage("\nValores extraídos:");
                // The extracted key/value pairs are echoed to the command line before export.
                foreach (var kv in values)
                    ed.WriteMessage($"\n{kv.Key}: {kv.Value}");

                var exportFactory = new ExporterFactory(new IReportExporterStrategy[]
                {
                   new PdfExporter(),
                   new WordExporter(),
                });

                // The keyword string from AskFormat ("PDF" or "WORD") is passed unchanged to pick
                // the exporter.
                IReportExporterStrategy exporter = exportFactory.Get(format);

                var reloaded = storage.LoadOrCreate(surfaceType);
                // The template passed to the exporter wraps doc1, the document loaded before the
                // Exists check, under the fixed name "Default".
                var templateReloaded = new Model.ReportTemplate
                {
                    SurfaceType = surfaceType,
                    Name = "Default",
                    Document = doc1
                };

                try
                {
                    exporter.Export(templateReloaded, outPath, values);
                    ed.WriteMessage($"\nRelatório gerado: {outPath}");
                }
                catch (System.Exception ex)
                {
                    // Export errors are reported on the command line instead of ending the
                    // command, so the transaction is still committed.
                    ed.WriteMessage($"\nErro ao exportar: {ex.Message}");
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns "PDF" or "WORD", defaulting to PDF, or null when the prompt is cancelled.
        /// </summary>
        private static string AskFormat(Editor ed)
        {
            var f = new PromptKeywordOptions("\nFormato de exportação:");
            f.Keywords.Add("PDF");
            f.Keywords.Add("WORD");
            f.Keywords.Default = "PDF";

            var r = ed.GetKeywords(f);
            if (r.Status != PromptStatus.OK) return null;
            return r.StringResult;
        }

        /// <summary>
        /// Returns the full output path, or null when the user cancels or enters only whitespace;
        /// AllowSpaces lets the file name contain spaces.
        /// </summary>
        private static string AskOutputPath(Editor ed, string format)
        {
            var pso = new PromptStringOptions("\nNome do arquivo (sem extensão): ")
            {
                AllowSpaces = true
            };

            var r = ed.GetString(pso);
            if (r.Status != PromptStatus.OK) return null;

            var name = r.StringResult.Trim();
            if (string.IsNullOrWhiteSpace(name)) return null;

            // Any format other than PDF, compared without case, gets ".docx". For example,
            // "relatorio" with WORD becomes "relatorio.docx".
            var ext = format.Equals("PDF", StringComparison.OrdinalIgnoreCase) ? ".pdf" : ".docx";

            // salva em Documentos do usuário por padrão
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return System.IO.Path.Combine(folder, name + ext);
        }
    }
}
