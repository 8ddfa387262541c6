/*
 * Registers three AutoCAD commands that build and maintain a table of selected polylines. Each
 * command hands the table work to TableBuilderService inside its own transaction. The create
 * command asks for polylines and an insertion point, adds the new table to the current space and
 * commits. The add-line command asks for an existing table and more polylines and appends them.
 * The sync command asks only for a table, lets the service refresh it and reports how many rows it
 * lost. Each command returns early when the session is not authenticated or a prompt is cancelled,
 * and writes its closing log line in a finally block.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RenreBex.Commands;
using RenreBex.Core; // IMPORTANTE: Para acessar a sessão
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.DynamicTable.Services;

namespace RenreBex.Commands
{
    public class DynamicTableCommand
    {
        /// <summary>
        /// Comando inicial para criar a tabela dinâmica.
        /// </summary>
        [CommandMethod("RENREBEX_TABLEPOLYLINE")]
        public void CreateDynamicTableCmd()
        {
            Logger.Info("--- Iniciando comando RenreBex_TablePolyline ---");
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // Early returns inside this try still reach the finally, so the closing log line is
            // written for failed authentication and cancelled prompts too.
            try
            {
                Logger.Info("Verificando autenticação do usuário...");
                // Verifica se o usuário está logado
                if (!RenreBexSession.IsAuthenticated())
                {
                    // Returns before any prompt, so an unauthenticated user is never asked to
                    // select anything; no message is written to the command line here.
                    return;
                }

                // 1. Filtro para permitir selecionar múltiplas polilinhas
                TypedValue[] acceptedTypes = { new TypedValue(-4, "<OR"), new TypedValue(0, "LWPOLYLINE"), new TypedValue(0, "POLYLINE"), new TypedValue(-4, "OR>") };
                // Group code -4 brackets an OR and each group code 0 entry matches an entity type
                // name, so only LWPOLYLINE and POLYLINE entities can join the selection.
                SelectionFilter filter = new SelectionFilter(acceptedTypes);
                PromptSelectionOptions selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelecione as polilinhas para gerar a tabela: "
                };

                PromptSelectionResult selRes = ed.GetSelection(selOpts, filter);
                // Any status other than OK, including a cancel, ends the command before the
                // insertion point is asked for.
                if (selRes.Status != PromptStatus.OK)
                {
                    Logger.Warning("Seleção de polilinhas cancelada pelo usuário.");
                    return;
                }

                // Extrai os ObjectIds coletados
                var polylineIds = new System.Collections.Generic.List<ObjectId>();
                // The list keeps the picked ids and its Count feeds the final message; for
                // example, 5 picked polylines give "Tabela dinâmica criada com 5 itens!".
                foreach (SelectedObject selObj in selRes.Value)
                {
                    polylineIds.Add(selObj.ObjectId);
                }

                // 2. Pega o ponto de inserção da tabela
                PromptPointOptions ptOpts = new PromptPointOptions("\nClique no ponto de inserção da tabela: ");
                PromptPointResult ptRes = ed.GetPoint(ptOpts);
                // Cancelling here leaves the database untouched because no transaction has been
                // started yet.
                if (ptRes.Status != PromptStatus.OK) return;

                // 3. Cria a tabela no banco de dados via Service
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TableBuilderService builder = new TableBuilderService();
                    // The service receives the open transaction so that whatever it reads or
                    // creates belongs to the same commit; the command itself then places the
                    // returned table in the drawing.
                    Table table = builder.CreatePolylineTable(polylineIds, ptRes.Value, tr);

                    // CurrentSpaceId is model space or the active layout, so the table lands where
                    // the user is working; the record is opened for write because AppendEntity
                    // changes it.
                    BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    btr.AppendEntity(table);
                    // AppendEntity comes first so the table has an owner; AddNewlyCreatedDBObject
                    // then hands the new object to the transaction so it is kept on commit and
                    // discarded on abort.
                    tr.AddNewlyCreatedDBObject(table, true);

                    // Commit happens before the system variable change and the messages, so those
                    // run only once the table is in the database.
                    tr.Commit();

                    // Comando direto via API: Oculta o fundo cinza automaticamente
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FIELDDISPLAY", 0);
                    Logger.Info("Variável FIELDDISPLAY configurada para 0 (Fundo cinza oculto).");

                    ed.WriteMessage($"\nTabela dinâmica criada com {polylineIds.Count} itens!");
                    Logger.Info("Tabela dinâmica inserida no banco de dados com sucesso.");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are caught; by the time this runs the using
                // block has disposed the transaction without commit, so the table is not added.
                ed.WriteMessage("\nErro ao gerar a tabela: " + ex.Message);
                Logger.Error("Falha crítica durante a execução de RenreBex_TablePolyline", ex);
            }
            finally
            {
                Logger.Info("--- Comando RenreBex_TablePolyline finalizado ---");
            }
        }

        /// <summary>
        /// Comando para adicionar mais linhas à tabela existente sem deletar as antigas.
        /// </summary>
        [CommandMethod("RENREBEX_TABLEADDLINE")]
        public void AddLinesToTableCmd()
        {
            Logger.Info("--- Iniciando comando RenreBex_TableAddLine ---");
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                Logger.Info("Verificando autenticação do usuário...");
                // Verifica se o usuário está logado
                if (!RenreBexSession.IsAuthenticated()) { return; }

                // 1. Seleciona a Tabela Existente
                PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a tabela de quantitativos existente: ");
                peo.SetRejectMessage("\nObjeto inválido. Por favor, selecione apenas uma Tabela.");
                // The true argument makes the match exact, so only Table entities pass; any other
                // pick shows the reject message and the prompt repeats.
                peo.AddAllowedClass(typeof(Table), true);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                // 2. Seleciona as Novas Polilinhas
                TypedValue[] acceptedTypes = { new TypedValue(-4, "<OR"), new TypedValue(0, "LWPOLYLINE"), new TypedValue(0, "POLYLINE"), new TypedValue(-4, "OR>") };
                SelectionFilter filter = new SelectionFilter(acceptedTypes);
                PromptSelectionOptions selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelecione as novas polilinhas para adicionar à tabela: "
                };

                PromptSelectionResult selRes = ed.GetSelection(selOpts, filter);
                if (selRes.Status != PromptStatus.OK)
                {
                    Logger.Warning("Seleção de novas polilinhas cancelada.");
                    return;
                }

                var polylineIds = new System.Collections.Generic.List<ObjectId>();
                // Unlike the create command there is no insertion point prompt; where the new rows
                // go is decided by AppendPolylinesToTable on the existing table.
                foreach (SelectedObject selObj in selRes.Value) { polylineIds.Add(selObj.ObjectId); }

                // 3. Adiciona à Tabela Existente
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Opened for write because the service adds rows to this table in place; the
                    // existing rows are not cleared here.
                    Table table = tr.GetObject(per.ObjectId, OpenMode.ForWrite) as Table;

                    if (table != null)
                    {
                        TableBuilderService builder = new TableBuilderService();
                        builder.AppendPolylinesToTable(table, polylineIds, tr);

                        // Comando direto via API: Oculta o fundo cinza automaticamente
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FIELDDISPLAY", 0);
                        ed.WriteMessage($"\n{polylineIds.Count} nova(s) linha(s) adicionada(s) à tabela!");
                    }
                    // Commit runs whether or not the cast succeeded; when no table was obtained
                    // nothing was changed and no message is shown.
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\nErro ao atualizar a tabela: " + ex.Message);
                Logger.Error("Falha crítica durante a execução de RenreBex_TableAddLine", ex);
            }
            finally
            {
                Logger.Info("--- Comando RenreBex_TableAddLine finalizado ---");
            }
        }

        /// <summary>
        /// Comando para sincronizar a tabela, atualizar valores e remover polilinhas deletadas (Sincronização Bi-direcional).
        /// </summary>
        [CommandMethod("RENREBEX_TABLESYNC")]
        public void SyncDynamicTableCmd()
        {
            Logger.Info("--- Iniciando comando RenreBex_TableSync ---");
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                Logger.Info("Verificando autenticação do usuário...");
                // Verifica se o usuário está logado
                if (!RenreBexSession.IsAuthenticated()) { return; }

                // 1. Seleciona a Tabela Existente
                PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a tabela de quantitativos para sincronizar: ");
                peo.SetRejectMessage("\nObjeto inválido. Por favor, selecione apenas uma Tabela.");
                peo.AddAllowedClass(typeof(Table), true);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Table table = tr.GetObject(per.ObjectId, OpenMode.ForWrite) as Table;

                    if (table != null)
                    {
                        // Counted before the service runs so the difference afterwards measures
                        // what SyncTable removed.
                        int originalRowCount = table.Rows.Count;
                        TableBuilderService builder = new TableBuilderService();

                        // Toda a inteligência de limpeza e validação está no Service
                        builder.SyncTable(table, tr);

                        // Feedback para o usuário via Linha de Comando
                        int finalRowCount = table.Rows.Count;
                        // Example: 12 rows before and 9 after give 3 removed. A count that stays
                        // the same or grows gives zero or less, and the else message is shown.
                        int removedCount = originalRowCount - finalRowCount;

                        // Comando direto via API: Oculta o fundo cinza automaticamente
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FIELDDISPLAY", 0);

                        if (removedCount > 0)
                        {
                            ed.WriteMessage($"\nTabela sincronizada! {removedCount} linha(s) morta(s) removida(s). Valores atualizados.");
                        }
                        else
                        {
                            ed.WriteMessage("\nTabela sincronizada! Valores atualizados (Nenhuma polilinha foi deletada).");
                        }
                    }
                    // Commit comes before the Regen below, so the redraw shows the committed
                    // state; Regen runs even when the picked entity was not a table.
                    tr.Commit();
                }

                // Força o AutoCAD a redesenhar para refletir as mudanças visuais instantaneamente
                ed.Regen();
                Logger.Info("Regen executado com sucesso para atualizar a exibição da tabela.");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\nErro ao sincronizar a tabela: " + ex.Message);
                Logger.Error("Falha crítica durante a execução de RenreBex_TableSync", ex);
            }
            finally
            {
                Logger.Info("--- Comando RenreBex_TableSync finalizado ---");
            }
        }
    }
}
