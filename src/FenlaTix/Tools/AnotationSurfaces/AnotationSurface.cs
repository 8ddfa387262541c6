/*
 * Writes Civil 3D surface reports into the current space, either as a four-row table (TBSurface)
 * or as a multileader dragged into place (MLSurface). Both prompt for a TIN or TIN volume surface
 * and read its 2D and 3D areas or its adjusted cut and fill volumes. Both then ask for a point and
 * build the new entity inside one transaction. Any early return leaves that transaction
 * uncommitted, so its changes are discarded. MLSurface appends the leader before handing it to the
 * nested DirectionalLeaderJig, which creates the leader line once the cursor leaves the start
 * point and then makes it follow the cursor.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace FenlaTix.Tools.AnotationSurfaces
{
    /// <summary>
    /// Holds two static command bodies that share the same selection and transaction pattern; the
    /// class keeps no state between calls.
    /// </summary>
    public class AnotationSurface
    {
        /// <summary>
        /// Reports the picked surface twice: as a text summary on the command line, then as a table
        /// inserted at a picked point.
        /// </summary>
        public static void TBSurface()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

            // Leaving this using block without Commit, through a return or an uncaught exception,
            // aborts the transaction and drops any entity created in it.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Solicita ao usuário que selecione a superfície
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a Surface:");
                // AutoCAD requires the reject message to be set before AddAllowedClass is called,
                // so these two calls must stay in this order.
                peo.SetRejectMessage("\nSelected entity is not a Surface.");
                // With exact match set to true, GetEntity accepts only these two classes; any
                // other pick shows the reject message and prompts again.
                peo.AddAllowedClass(typeof(TinSurface), true);
                peo.AddAllowedClass(typeof(TinVolumeSurface), true);
                PromptEntityResult per = ed.GetEntity(peo);

                // Obtém o espaço do modelo
                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                try
                {
                    // The pick is opened only for reading because its values are queried, never
                    // edited; the current space above is already open for write so the table can
                    // be appended to it.
                    DBObject entity = tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    if (entity is TinSurface tinSurface)
                    {
                        // The areas are captured once here so that the command line and the table
                        // show identical figures.
                        double tinSurfaceArea3D = tinSurface.GetTerrainProperties().SurfaceArea3D;
                        double tinSurfaceArea2D = tinSurface.GetTerrainProperties().SurfaceArea2D;

                        // Exibe as áreas da superfície
                        string output = "\nGeneral Properties for " + tinSurface.Name;
                        output = "\nTIN Surface Properties for " + tinSurface.Name;
                        output += "\n-------------------";
                        // F2 rounds to two decimals using the current culture; for example,
                        // 1234.567 prints as 1234.57, or as 1234,57 under a comma-decimal culture.
                        output += "\nSurface TIN Area2D: " + tinSurfaceArea2D.ToString("F2");
                        output += "\nSurface TIN Area3D: " + tinSurfaceArea3D.ToString("F2");
                        output += "\n--";
                        ed.WriteMessage(output);

                        // Solicita ao usuário que selecione um ponto para inserir o relatório
                        PromptPointResult ppr_report = ed.GetPoint("\nGet Point Table");
                        // Cancelling the point prompt returns inside the using block, so the
                        // transaction aborts and no table is added, although the summary has
                        // already been printed.
                        if (ppr_report.Status != PromptStatus.OK) return;

                        // Cria a tabela
                        Autodesk.AutoCAD.DatabaseServices.Table tab = new Autodesk.AutoCAD.DatabaseServices.Table();
                        tab.TableStyle = db.Tablestyle;
                        // The table has four rows and two columns: row 0 carries the title in its
                        // first cell, and rows 1 to 3 each pair a label with a value.
                        tab.SetSize(4, 2);

                        // Set individual cell parameters
                        tab.Cells[0, 0].TextHeight = 2.0;
                        tab.Cells[0, 1].TextHeight = 2.0;
                        tab.Cells[1, 0].TextHeight = 2.0;
                        tab.Cells[1, 1].TextHeight = 2.0;
                        tab.Cells[2, 0].TextHeight = 2.0;
                        tab.Cells[2, 1].TextHeight = 2.0;
                        tab.Cells[3, 0].TextHeight = 2.0;
                        tab.Cells[3, 1].TextHeight = 2.0;

                        // Set overall table parameters
                        tab.SetRowHeight(5);
                        tab.SetColumnWidth(50);
                        tab.Position = ppr_report.Value;

                        // Set the values for the cells
                        tab.Cells[0, 0].TextString = "Relatório de Superficies";
                        tab.Cells[1, 0].TextString = "Nome da Superficie";
                        tab.Cells[1, 1].TextString = tinSurface.Name;

                        // Set the alignment for the cells
                        tab.Cells[1, 0].Alignment = CellAlignment.MiddleCenter;
                        tab.Cells[1, 1].Alignment = CellAlignment.MiddleCenter;

                        // Set the values for the cells
                        tab.Cells[2, 0].TextString = "Área 2D";
                        // The unit is appended as plain text; the value is not converted.
                        tab.Cells[2, 1].TextString = tinSurfaceArea2D.ToString("F2") + " m²";

                        // Set the alignment for the cells
                        tab.Cells[2, 0].Alignment = CellAlignment.MiddleCenter;
                        tab.Cells[2, 1].Alignment = CellAlignment.MiddleCenter;

                        // Set the values for the cells
                        tab.Cells[3, 0].TextString = "Área 3D";
                        tab.Cells[3, 1].TextString = tinSurfaceArea3D.ToString("F2") + " m²";

                        // Set the alignment for the cells
                        tab.Cells[3, 0].Alignment = CellAlignment.MiddleCenter;
                        tab.Cells[3, 1].Alignment = CellAlignment.MiddleCenter;

                        // Adiciona a tabela ao espaço do modelo
                        btr.AppendEntity(tab);
                        tr.AddNewlyCreatedDBObject(tab, true);
                    }
                    else if (entity is TinVolumeSurface tinVolumeSurface)
                    {
                        // Cut and fill are read once each; the table below lists fill in row 2 and
                        // cut in row 3.
                        double volAdjCut = tinVolumeSurface.GetVolumeProperties().AdjustedCutVolume;
                        double volAdjFill = tinVolumeSurface.GetVolumeProperties().AdjustedFillVolume;

                        //Exibe os volumes da superfície
                        string output = "\nGeneral Properties for " + tinVolumeSurface.Name;
                        output = "\nTIN Surface Properties for " + tinVolumeSurface.Name;
                        output += "\n-------------------";
                        output += "\nSurface TIN Fill: " + volAdjFill.ToString("F2");
                        output += "\nSurface TIN Cut: " + volAdjCut.ToString("F2");
                        output += "\n--";
                        ed.WriteMessage(output);

                        //Solicita ao usuário que selecione um ponto para inserir o texto de relatório
                        PromptPointResult ppr_report = ed.GetPoint("\nGet Point Table");
                        if (ppr_report.Status != PromptStatus.OK) return;

                        //Cria uma tabela para exibir os resultados
                        Autodesk.AutoCAD.DatabaseServices.Table table = new Autodesk.AutoCAD.DatabaseServices.Table();
                        table.TableStyle = db.Tablestyle;
                        // The layout matches the area table: a title in row 0 and label and value
                        // pairs in rows 1 to 3.
                        table.SetSize(4, 2);

                        //Set individual cell parameters
                        table.Cells[0, 0].TextHeight = 2.0;
                        table.Cells[0, 1].TextHeight = 2.0;
                        table.Cells[1, 0].TextHeight = 2.0;
                        table.Cells[1, 1].TextHeight = 2.0;
                        table.Cells[2, 0].TextHeight = 2.0;
                        table.Cells[2, 1].TextHeight = 2.0;
                        table.Cells[3, 0].TextHeight = 2.0;
                        table.Cells[3, 1].TextHeight = 2.0;

                        //Set overall table parameters
                        table.SetRowHeight(5);
                        table.SetColumnWidth(50);
                        table.Position = ppr_report.Value;

                        //Set the values for the cells and have them centred
                        table.Cells[0, 0].TextString = "Relatório de Volumes";
                        table.Cells[1, 0].TextString = "Nome da Superficie";
                        table.Cells[1, 1].TextString = tinVolumeSurface.Name;
                        table.Cells[1, 0].Alignment = CellAlignment.MiddleCenter;
                        table.Cells[1, 1].Alignment = CellAlignment.MiddleCenter;

                        table.Cells[2, 0].TextString = "Volume de Aterro";
                        // As in the area table, the m³ suffix is added text only.
                        table.Cells[2, 1].TextString = volAdjFill.ToString("F2") + " m³";
                        table.Cells[2, 0].Alignment = CellAlignment.MiddleCenter;
                        table.Cells[2, 1].Alignment = CellAlignment.MiddleCenter;

                        table.Cells[3, 0].TextString = "Volume de Corte";
                        table.Cells[3, 1].TextString = volAdjCut.ToString("F2") + " m³";
                        table.Cells[3, 0].Alignment = CellAlignment.MiddleCenter;
                        table.Cells[3, 1].Alignment = CellAlignment.MiddleCenter;

                        //Finaliza o comando
                        btr.AppendEntity(table);
                        tr.AddNewlyCreatedDBObject(table, true);
                    }
                    else
                    {
                        ed.WriteMessage("\nSelected surface is not a TIN or TIN Volume Surface.");
                    }
                    // This is reached only when no exception was thrown and no prompt was
                    // cancelled. It also commits when neither type matched, in which case nothing
                    // was changed.
                    tr.Commit();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    // Only AutoCAD runtime exceptions are caught and reported here; the
                    // transaction is still disposed uncommitted, so nothing from the failed run is
                    // kept. Other exception types propagate to the caller.
                    ed.WriteMessage("\nError: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same selection and transaction flow as TBSurface, but the output is a
        /// multileader whose end point the user drags with a jig.
        /// </summary>
        public static void MLSurface()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Solicita ao usuário que selecione a superfície
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect a Surface:");
                peo.SetRejectMessage("\nSelected entity is not a Surface.");
                peo.AddAllowedClass(typeof(TinSurface), true);
                peo.AddAllowedClass(typeof(TinVolumeSurface), true);
                PromptEntityResult per = ed.GetEntity(peo);

                // Obtém o espaço do modelo
                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                try
                {
                    DBObject entity = tr.GetObject(per.ObjectId, OpenMode.ForRead);
                    if (entity is TinSurface tinSurface)
                    {
                        ed.WriteMessage("\nSelected a TIN Surface: " + tinSurface.Name);

                        // Solicita ao usuário que selecione um ponto para inserir o texto de relatório
                        PromptPointResult ppr_report = ed.GetPoint("\nGet First Point");
                        // The picked point becomes the leader's first vertex inside the jig;
                        // cancelling here returns before any entity exists.
                        if (ppr_report.Status != PromptStatus.OK) return;

                        double tinSurfaceArea3D = tinSurface.GetTerrainProperties().SurfaceArea3D;
                        double tinSurfaceArea2D = tinSurface.GetTerrainProperties().SurfaceArea2D;

                        // Criar a anotação
                        MLeader mLeader = new MLeader();
                        mLeader.SetDatabaseDefaults();
                        mLeader.ContentType = ContentType.MTextContent;

                        // Configurar o texto a ser exibido na anotação
                        MText mText = new MText();
                        mText.SetDatabaseDefaults();
                        mText.Width = 200;
                        mText.Height = 100;
                        mText.TextHeight = 50;
                        mText.BackgroundFill = true;
                        mText.SetContentsRtf("MLeader");

                        // The label is built once before dragging. For a surface named S it reads
                        // "S", then "Área 2D: 1520.40 m²", then "Área 3D: 1534.88 m²", each on its
                        // own line.
                        DirectionalLeaderJig jig = new DirectionalLeaderJig(
                            tinSurface.Name + "\nÁrea 2D: " + tinSurfaceArea2D.ToString("F2") + " m²" +
                            "\nÁrea 3D: " + tinSurfaceArea3D.ToString("F2") + " m²",
                            ppr_report.Value,
                            mLeader);

                        // Adiciona a anotação ao espaço do modelo
                        btr?.AppendEntity(mLeader);
                        tr.AddNewlyCreatedDBObject(mLeader, true);

                        // Drag calls Sampler and Update repeatedly until a point is accepted or
                        // the prompt ends. An ended prompt returns before the commit, so the
                        // leader is discarded with the transaction.
                        if (ed.Drag(jig).Status != PromptStatus.OK) return;
                    }
                    else if (entity is TinVolumeSurface tinVolumeSurface)
                    {
                        // Unlike the TIN branch, this branch prints no confirmation of the
                        // selection before the point prompt.
                        double volAdjCut = tinVolumeSurface.GetVolumeProperties().AdjustedCutVolume;
                        double volAdjFill = tinVolumeSurface.GetVolumeProperties().AdjustedFillVolume;

                        // Solicita ao usuário que selecione um ponto para inserir o texto de relatório
                        PromptPointResult ppr_report = ed.GetPoint("\nGet First Point");
                        if (ppr_report.Status != PromptStatus.OK) return;

                        // Criar a anotação
                        MLeader mLeader = new MLeader();
                        mLeader.SetDatabaseDefaults();
                        mLeader.ContentType = ContentType.MTextContent;

                        // Configurar o texto a ser exibido na anotação
                        MText mText = new MText();
                        mText.SetDatabaseDefaults();
                        mText.Width = 200;
                        mText.Height = 100;
                        mText.TextHeight = 50;
                        mText.BackgroundFill = true;
                        mText.SetContentsRtf("MLeader");

                        // The fill line precedes the cut line, matching the table layout in
                        // TBSurface.
                        DirectionalLeaderJig jig = new DirectionalLeaderJig(
                            tinVolumeSurface.Name + "\nVolume de Aterro: " + volAdjFill.ToString("F2") + " m³" +
                            "\nVolume de Corte: " + volAdjCut.ToString("F2") + " m³",
                            ppr_report.Value,
                            mLeader);

                        // Adiciona a anotação ao espaço do modelo
                        btr?.AppendEntity(mLeader);
                        tr.AddNewlyCreatedDBObject(mLeader, true);

                        // As in the TIN branch, a drag that does not end with OK returns before
                        // Commit, so the appended leader is discarded.
                        if (ed.Drag(jig).Status != PromptStatus.OK) return;
                    }
                    else
                    {
                        ed.WriteMessage("\nSelected surface is not a TIN or TIN Volume Surface.");
                    }
                    // Reached after a completed drag, or after the else branch, in which case
                    // nothing was added.
                    tr.Commit();
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    ed.WriteMessage("\nError: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Drives one MLeader through EntityJig. Sampler records the cursor position as the
        /// leader's end, and Update reshapes the entity from it. _start is fixed at construction
        /// and _end follows the cursor. _index and _lineIndex identify the leader cluster and line
        /// created on the first Update after the cursor moves, and _started makes that creation
        /// happen only once.
        /// </summary>
        private class DirectionalLeaderJig : EntityJig
        {
            private Point3d _start;
            private Point3d _end;
            private string _contents;
            private int _index;
            private int _lineIndex;
            private bool _started;
            /// <summary>
            /// _end starts equal to _start, so an Update before the cursor moves sees a zero-length
            /// vector and builds nothing.
            /// </summary>
            public DirectionalLeaderJig(string txt, Point3d start, MLeader ld)
                : base(ld)
            {
                _contents = txt;
                _start = start;
                _end = start;
                _started = false;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions ppo = new JigPromptPointOptions();
                ppo.UserInputControls = (UserInputControls.Accept3dCoordinates |
                UserInputControls.NoNegativeResponseAccepted);
                ppo.Message = "\nEnd point";
                PromptPointResult ppr = prompts.AcquirePoint(ppo);
                // An unchanged point returns NoChange, so Drag skips Update and the redraw. A
                // moved point with OK status is stored and returns OK, which triggers Update. Any
                // other result returns Cancel, which ends the drag.
                if (_end == ppr.Value)
                {
                    return SamplerStatus.NoChange;
                }
                else if (ppr.Status == PromptStatus.OK)
                {
                    _end = ppr.Value;
                    return SamplerStatus.OK;
                }
                return SamplerStatus.Cancel;
            }

            protected override bool Update()
            {
                // Entity is the MLeader passed to the base constructor, the same object already
                // appended by MLSurface.
                MLeader ld = (MLeader)this.Entity;
                if (!_started)
                {
                    // Nothing is built until the cursor is farther from the start than the global
                    // equal-point tolerance, so the leader line is never created with coincident
                    // first and last vertices.
                    Vector3d vec = _start.GetVectorTo(_end);
                    if (vec.Length > Tolerance.Global.EqualPoint)
                    {
                        ld.ContentType = ContentType.MTextContent;
                        MText mText = new MText();
                        mText.Contents = _contents;
                        ld.MText = mText;
                        // AddLeader returns the new cluster's index and AddLeaderLine returns the
                        // line's index within it; both are kept so later calls can move the end
                        // vertex and set the dogleg.
                        _index = ld.AddLeader();
                        _lineIndex = ld.AddLeaderLine(_index);
                        ld.AddFirstVertex(_lineIndex, _start);
                        ld.AddLastVertex(_lineIndex, _end);
                        _started = true;
                    }
                }
                else
                {
                    // Once the line exists, later samples only move its last vertex; the first
                    // vertex and the text stay as created.
                    ld.Visible = true;
                    ld.SetLastVertex(_lineIndex, _end);
                }
                if (_started)
                {
                    // The dogleg points horizontally toward the side the end lies on. For example,
                    // a start at (0,0) with an end at (10,5) gives (1,0,0), and an end at (-3,2)
                    // gives (-1,0,0); equal X values count as the right side.
                    Vector3d vec = new Vector3d(_end.X >= _start.X ? 1 : -1, 0, 0);
                    ld.SetDogleg(_index, vec);
                }

                // Returning true tells the jig to redraw the entity after every sample, including
                // samples taken before the leader line exists.
                return true;
            }
        }
    }
}
