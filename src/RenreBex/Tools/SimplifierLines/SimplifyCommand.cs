/*
 * Registers an AutoCAD command that asks for one entity, a tolerance and whether to replace the
 * entity or make a copy, then reduces the entity's vertices. The picked entity is wrapped by an
 * adapter from AdapterFactory, which extracts its points. DouglasPeucker.Simplify reduces those
 * points, and the adapter then either writes the reduced list back or builds a new entity from it.
 * All database work runs in one transaction, which commits whether or not the entity was
 * supported. Any exception is shown on the command line and logged, and the closing log line is
 * always written.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SimplifierLines.Adapters;
using RenreBex.Tools.SimplifierLines.Algorithms;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines
{
    public class SimplifyCommand
    {
        [CommandMethod("RenreBex_SimplifyLine")]
        public void Run()
        {
            Logger.Info("--- Iniciando comando RenreBex_SimplifyLine ---");

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // 1. Seleção da entidade
                PromptEntityOptions peo = new PromptEntityOptions("\nSelecione a FeatureLine, 3DPoly ou Polyline: ");
                PromptEntityResult per = ed.GetEntity(peo);
                // Any non-OK status, such as pressing Escape, ends the command before the database
                // is touched. The finally block still logs the end of the command.
                if (per.Status != PromptStatus.OK) return;

                // 2. Tolerância
                PromptDoubleOptions pdo = new PromptDoubleOptions("\nInforme a tolerância (ex: 0.1): ");
                // The default 0.1 is used when the user just presses Enter. The value is passed
                // unchanged to the simplifier as its tolerance.
                pdo.DefaultValue = 0.1;
                PromptDoubleResult pdr = ed.GetDouble(pdo);
                if (pdr.Status != PromptStatus.OK) return;

                // 3. Substituir ou Criar nova
                PromptKeywordOptions pkw = new PromptKeywordOptions("\nDeseja substituir a original ou criar uma nova? [Substituir/Nova] ", "Substituir Nova");
                pkw.AppendKeywordsToMessage = true;
                PromptResult pr = ed.GetKeywords(pkw);
                if (pr.Status != PromptStatus.OK) return;
                
                // Only the exact keyword "Nova" creates a copy. Every other result edits the
                // original entity in place.
                bool createNew = pr.StringResult == "Nova";
                Logger.Info($"Tolerância: {pdr.Value} | Ação: {(createNew ? "Criar Nova" : "Substituir original")}");

                // Inicia operação no Banco de Dados
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The original is opened for write only when it will be changed in place. A
                    // copy needs only read access to extract the points.
                    OpenMode mode = createNew ? OpenMode.ForRead : OpenMode.ForWrite;
                    Entity ent = tr.GetObject(per.ObjectId, mode) as Entity;

                    ICurveAdapter adapter = AdapterFactory.Create(ent);
                    if (adapter != null)
                    {
                        // Executa o núcleo (DP Algorithm)
                        List<MivavanPoint> origPoints = adapter.ExtractPoints();
                        List<MivavanPoint> simplifiedPoints = DouglasPeucker.Simplify(origPoints, pdr.Value);

                        if (createNew)
                        {
                            // Cria uma nova entidade via CreateNew com os pontos simplificados
                            Entity newEnt = adapter.CreateNew(simplifiedPoints);
                            if (newEnt != null)
                            {
                                // The new entity goes into whichever space is current, model or a
                                // layout. It must be registered with the transaction to be saved
                                // on commit.
                                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                                btr.AppendEntity(newEnt);
                                tr.AddNewlyCreatedDBObject(newEnt, true);
                                
                                ed.WriteMessage($"\nNova linha simplificada criada com {simplifiedPoints.Count} vértices.");
                                Logger.Info("Nova entidade salva no banco de dados.");
                            }
                        }
                        else
                        {
                            // Substitui pontos na entidade original
                            adapter.UpdateGeometry(simplifiedPoints);
                            ed.WriteMessage($"\nSimplificado de {origPoints.Count} para {simplifiedPoints.Count} vértices.");
                        }
                    }
                    else
                    {
                        ed.WriteMessage("\nEntidade não suportada.");
                        Logger.Warning($"Adapter não encontrado para a entidade do tipo: {ent.GetType().Name}");
                    }

                    // The commit is also what saves the edits UpdateGeometry made to the entity
                    // opened for write.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro ao executar a simplificação: " + ex.Message);
                Logger.Error("Falha crítica durante a execução de RenreBex_SimplifyLine", ex);
            }
            finally
            {
                Logger.Info("--- Comando RenreBex_SimplifyLine finalizado ---");
            }
        }
    }
}
