/*
 * Provides two AutoCAD commands that label lines with a multileader and keep those labels current.
 * RENREBEX_MLPOLYDATA asks for a Polyline, 3D polyline or FeatureLine and an arrow start point. It
 * lets the user place the leader with static preview text, then swaps in the field-based text from
 * GeometryDataExtractor, all in one transaction. RENREBEX_MLSYNC walks every multileader in the
 * drawing and reads the _ObjId number back from its text. It erases labels whose source object is
 * gone and rewrites those whose text differs from freshly built field text.
 */
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using RenreBex.Tools.Core.Utils;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tools.PolylineAnnotations
{
    public class PolylineAnnotationsCmd
    {
        [CommandMethod("RENREBEX_MLPOLYDATA")]
        public void RunMLPolylineData()
        {
            Logger.Info("--- Iniciando comando RENREBEX_MLPOLYDATA ---");
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                PromptEntityOptions peo = new PromptEntityOptions("\nSelecione uma Polyline, 3DPoly ou FeatureLine: ");
                peo.SetRejectMessage("\nA entidade selecionada não é suportada.");
                // The true flag makes each filter an exact class match, so derived classes are
                // rejected.
                peo.AddAllowedClass(typeof(Polyline), true);
                peo.AddAllowedClass(typeof(Polyline3d), true);
                peo.AddAllowedClass(typeof(FeatureLine), true);
                PromptEntityResult per = ed.GetEntity(peo);
                // Cancelling either prompt returns before any transaction starts, so nothing is
                // created.
                if (per.Status != PromptStatus.OK) return;

                PromptPointResult ppr = ed.GetPoint("\nEspecifique o ponto de origem da seta: ");
                if (ppr.Status != PromptStatus.OK) return;

                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    // The source is only read: its values feed the text and its id is embedded in
                    // the fields.
                    Entity ent = (Entity)trans.GetObject(per.ObjectId, OpenMode.ForRead);
                    
                    string previewText = GeometryDataExtractor.GetStaticPreviewData(ent);
                    MLeader ld = MLeaderJigManager.CreateAndJigMLeader(previewText, ppr.Value, db, trans, ed);

                    // A null result means the drag was cancelled and the leader was already
                    // erased, so only accepted leaders get the field text.
                    if (ld != null && !ld.IsErased)
                    {
                        string dynamicRtf = GeometryDataExtractor.GetFieldString(ent);
                        
                        // The text is changed on a clone and assigned back through the MText
                        // property, because that assignment is what updates the leader's content.
                        MText txt = ld.MText.Clone() as MText;
                        txt.Contents = dynamicRtf;
                        ld.MText = txt;
                    }

                    trans.Commit();
                }

                // Redraws the drawing after the commit so the new leader is displayed.
                ed.Regen();
            }
            catch (System.Exception ex)
            {
                // Errors are shown at the command line and logged. An open transaction is disposed
                // without a commit, so its changes are discarded.
                ed.WriteMessage("\nErro ao processar o comando: " + ex.Message);
                Logger.Error("Falha durante RENREBEX_MLPOLYDATA", ex);
            }
        }

        [CommandMethod("RENREBEX_MLSYNC")]
        public void SyncPolylineAnnotationsCmd()
        {
            Logger.Info("--- Iniciando comando RENREBEX_MLSYNC ---");
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                // Filters by DXF type name so that only multileaders are returned. A drawing
                // without any gives a non-OK status and goes straight to the regen.
                SelectionFilter filter = new SelectionFilter(new[] 
                { 
                    new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.Start, "MULTILEADER") 
                });
                
                PromptSelectionResult psr = ed.SelectAll(filter);

                if (psr.Status == PromptStatus.OK)
                {
                    int deletedCount = 0;

                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject sObj in psr.Value)
                        {
                            // Opened for write because the leader may be erased or rewritten. The
                            // cast and the MText check skip anything that has no text content.
                            MLeader ld = trans.GetObject(sObj.ObjectId, OpenMode.ForWrite) as MLeader;
                            if (ld == null || ld.MText == null) continue;

                            string currentContents = ld.MText.Contents;
                            // Only the first _ObjId number in the text is used. Leaders whose text
                            // has no such number are left untouched.
                            Match match = Regex.Match(currentContents, @"_ObjId\s+(\d+)");
                            
                            if (match.Success)
                            {
                                long oidLong = long.Parse(match.Groups[1].Value);
                                // The number is turned back into an ObjectId from the same
                                // in-memory id value that GetFieldString wrote.
                                ObjectId targetId = new ObjectId(new IntPtr(oidLong));

                                // A source that is invalid or erased leaves the label orphaned, so
                                // the leader is erased and counted for the final message.
                                if (!targetId.IsValid || targetId.IsErased || targetId.IsEffectivelyErased)
                                {
                                    ld.Erase();
                                    deletedCount++;
                                    continue;
                                }

                                Entity targetEnt = trans.GetObject(targetId, OpenMode.ForRead) as Entity;
                                string expectedContents = GeometryDataExtractor.GetFieldString(targetEnt);

                                // Rewriting only on a difference leaves up-to-date labels alone.
                                // For FeatureLine or Polyline3d sources, this rewrite is what
                                // refreshes their fixed length and area numbers.
                                if (currentContents != expectedContents)
                                {
                                    MText txt = ld.MText.Clone() as MText;
                                    txt.Contents = expectedContents;
                                    ld.MText = txt;
                                }
                            }
                        }
                        
                        // Desativa o fundo cinza dos campos para um visual mais limpo (preto)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FIELDDISPLAY", 0);
                        
                        // One commit covers every erasure and rewrite. An exception before this
                        // point discards all changes from the pass.
                        trans.Commit();

                        // The message reports only removals; rewritten labels are not counted.
                        if (deletedCount > 0)
                        {
                            ed.WriteMessage($"\nSync concluído! {deletedCount} anotação(ões) órfã(s) removida(s).");
                        }
                        else
                        {
                            ed.WriteMessage("\nSync concluído! Valores atualizados (Nenhuma anotação removida).");
                        }
                    }
                }
                
                ed.Regen();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nErro ao sincronizar anotações: " + ex.Message);
                Logger.Error("Falha crítica durante RENREBEX_MLSYNC", ex);
            }
        }
    }
}
