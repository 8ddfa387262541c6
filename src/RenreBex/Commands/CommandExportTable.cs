/*
 * Implements the table export command. Each format in the export registry is offered as a
 * command-line keyword, then the user picks an entity. The document, entity id and lower-cased
 * format go to TableExportService, and the returned path or the exception message is reported on
 * the command line.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using ConnectPoints.Tools.TableExport.Services;
using FenlaTix.Tools.TableExport;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RenreBex.Commands
{
    public class CommandExportTable
    {
        [CommandMethod("RENREBEX_TABLE_EXPORT")]
        public void ExportTableCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // 1. CARREGA OS MÓDULOS DINAMICAMENTE PELO REGISTRY!
            var registry = DefaultTableExportRegistry.Instance;

            PromptKeywordOptions pko = new PromptKeywordOptions("\nEscolha o formato de exportação:");
            foreach (string fmt in registry.RegisteredFormats)
                pko.Keywords.Add(fmt.ToUpper());
            pko.AllowNone = false;

            PromptResult pr = ed.GetKeywords(pko);
            // Cancelling or escaping the keyword prompt ends the command without a message.
            if (pr.Status != PromptStatus.OK) return;
            string formatoEscolhido = pr.StringResult.ToLower();

            // 3. Solicita a tabela no desenho
            PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a Tabela:");
            // GetEntity has no type filter here, so whatever entity is picked has its id passed to
            // the export service.
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nNenhuma tabela selecionada.");
                return;
            }

            // 4. Aciona o Serviço Central (Orquestrador Multimodal)
            try
            {
                string caminhoFinal = TableExportService.ProcessExport(doc, per.ObjectId, formatoEscolhido);
                ed.WriteMessage($"\nExportação ({formatoEscolhido.ToUpper()}) concluída com sucesso em: {caminhoFinal}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nErro ao exportar tabela: {ex.Message}");
            }
        }
    }
}
