/*
 * Runs the road-marking workflow inside the active Civil 3D drawing. Interactive prompts collect
 * points, an axis, boundary curves and stations, and list queries supply alignments, surfaces,
 * layers and property set definitions for pickers. A marking strategy's Draw output is either
 * shown as a transparent preview or committed as final geometry. Preview ids are kept in the
 * shared static _previewObjects: UpdateRealTimePreview replaces it, ClearPreview empties it, and
 * ApplyMarking clears it before drawing. ApplyMarking runs one transaction that creates layers,
 * draws the geometry, and optionally keeps a flat deep-clone while the originals become surface
 * meshes. It then groups ids into blocks by position through CreateBlocksForStrategy, and most
 * failures are logged and become null, an empty list or an aborted transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;
using Utils = Autodesk.AutoCAD.Internal.Utils;

namespace RoadMarking.Infrastructure.Civil3D
{
    public static partial class Civil3DService
    {
        /// <summary>
        /// Solicita ao usuário dois pontos (A e B) na prancheta, exibindo uma linha tracejada a partir do primeiro.
        /// </summary>
        public static (Point3d, Point3d)? PromptForTwoPoints()
        {
            // Returns null when there is no active document, when either pick is cancelled or
            // fails, or when an exception is logged; a tuple is returned only after both picks
            // succeed.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;

                var editor = doc.Editor;
                // Focus moves to the drawing view first so the pick can be made there directly.
                Utils.SetFocusToDwgView();

                var firstOptions = new PromptPointOptions("\nSelecione o ponto INICIAL (Ponto A): ");
                var firstResult = editor.GetPoint(firstOptions);
                if (firstResult.Status != PromptStatus.OK) return null;

                var secondOptions = new PromptPointOptions("\nSelecione o ponto FINAL (Ponto B): ");
                // The first point becomes the base point, so the editor draws a dashed rubber-band
                // line from A while B is picked; B is not compared with A, so both may coincide.
                secondOptions.UseBasePoint = true;
                secondOptions.BasePoint = firstResult.Value;
                secondOptions.UseDashedLine = true;
                var secondResult = editor.GetPoint(secondOptions);
                if (secondResult.Status != PromptStatus.OK) return null;

                // The points are returned as the editor gives them, in the current UCS, with no
                // conversion to world coordinates.
                return (firstResult.Value, secondResult.Value);
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao solicitar dois pontos ao usuário.", ex);
                return null;
            }
        }

        /// <summary>
        /// Solicita ao usuário a seleção de um eixo (alinhamento Civil 3D ou curva) na prancheta AutoCAD ativa.
        /// </summary>
        public static AlignmentItem PromptForAlignment()
        {
            // Accepts any Alignment or any Curve subclass, such as lines, arcs, splines and both
            // kinds of polyline; returns null for no document, a cancelled pick, an axis the
            // factory cannot build, or a logged exception.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;

                Utils.SetFocusToDwgView();

                // Cria o prompt para selecionar alinhamentos ou curvas genéricas
                var promptOptions = new PromptEntityOptions("\nSelecione um Eixo (Alignment, Polyline, 3DPoly, Line, Arc): ");
                // The reject message is set before the allowed classes are added, which the
                // AutoCAD API requires; exactMatch false lets derived classes through.
                promptOptions.SetRejectMessage("\nObjeto inválido. Selecione uma curva ou alinhamento.");
                promptOptions.AddAllowedClass(typeof(Alignment), exactMatch: false);
                promptOptions.AddAllowedClass(typeof(Curve), exactMatch: false);

                var promptResult = doc.Editor.GetEntity(promptOptions);
                if (promptResult.Status != PromptStatus.OK) return null;

                // Extrai os dados do eixo selecionado
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    // The factory wraps the picked object in a common axis type whose StartStation
                    // and EndStation give the range for both alignments and plain curves; the
                    // transaction is only read from and is disposed without Commit.
                    var axis = RoadMarking.Core.Adapters.AxisFactory.Create(tr, promptResult.ObjectId);
                    if (axis != null)
                    {
                        var dbObj = tr.GetObject(promptResult.ObjectId, OpenMode.ForRead);
                        // Example: a picked lightweight polyline is named "Polyline (Linha
                        // Genérica)" from its runtime type name, while an alignment keeps its own
                        // name.
                        string axisName = dbObj is Alignment alignment
                            ? alignment.Name
                            : dbObj.GetType().Name + " (Linha Genérica)";

                        var axisItem = new AlignmentItem
                        {
                            Id = promptResult.ObjectId,
                            Name = axisName,
                            StartingStation = axis.StartStation,
                            EndingStation = axis.EndStation
                        };

                        Logger.Info($"[Civil3DService] Eixo selecionado: {axisItem.Name} | ID: {axisItem.Id}");
                        return axisItem;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao selecionar o eixo (PromptForAlignment).", ex);
            }

            return null;
        }

        /// <summary>
        /// Solicita ao usuário a seleção de linhas ou polylines para servirem como limites de operação.
        /// </summary>
        public static List<ObjectId> PromptForBoundaries()
        {
            // The list is created before the try block so callers always get a non-null list:
            // empty on no document, cancel or error, otherwise every selected id.
            var boundaries = new List<ObjectId>();
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return boundaries;

                Utils.SetFocusToDwgView();

                var promptOptions = new PromptSelectionOptions();
                promptOptions.MessageForAdding = "\nSelecione as linhas de limite para corte (Lines, Polylines, Arcs): ";

                // Filtro para pegar apenas linhas, polylinhas, arcos e splines
                var filterList = new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Operator, "<or"),
                    new TypedValue((int)DxfCode.Start, "LINE"),
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE"),
                    new TypedValue((int)DxfCode.Start, "POLYLINE"),
                    new TypedValue((int)DxfCode.Start, "ARC"),
                    new TypedValue((int)DxfCode.Start, "SPLINE"),
                    new TypedValue((int)DxfCode.Operator, "or>")
                };
                // The OR group keeps only LINE, LWPOLYLINE, POLYLINE (heavy 2D and 3D polylines),
                // ARC and SPLINE entities in the selection.
                var filter = new SelectionFilter(filterList);

                // Anything other than OK, such as a cancel, leaves the list empty.
                var promptResult = doc.Editor.GetSelection(promptOptions, filter);
                if (promptResult.Status == PromptStatus.OK)
                {
                    boundaries.AddRange(promptResult.Value.GetObjectIds());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao selecionar limites.", ex);
            }

            return boundaries;
        }


        /// <summary>
        /// Solicita ao usuário o clique de um ponto na prancheta e calcula a respectiva Estaca (Station) no alinhamento selecionado.
        /// </summary>
        public static double? PromptForStation(ObjectId axisId)
        {
            // Returns null for no document, a null axis id, a cancelled click, an axis that is
            // neither an Alignment nor a Curve, or a logged exception.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || axisId == ObjectId.Null) return null;

                Utils.SetFocusToDwgView();
                var promptPointResult = doc.Editor.GetPoint("\nClique para selecionar a estaca: ");
                if (promptPointResult.Status != PromptStatus.OK) return null;

                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    // The axis is opened in a read-only transaction that is disposed without
                    // Commit.
                    var dbObj = tr.GetObject(axisId, OpenMode.ForRead);
                    
                    // Caso seja um Alinhamento do Civil 3D, usa o StationOffset nativo para precisão máxima
                    if (dbObj is Alignment alignment)
                    {
                        double station = 0;
                        double offset = 0;
                        // StationOffset projects the clicked X and Y onto the alignment and
                        // returns the station in the alignment's own stationing; the lateral
                        // offset it also computes is discarded, and Z is ignored.
                        alignment.StationOffset(promptPointResult.Value.X, promptPointResult.Value.Y, ref station, ref offset);
                        return station;
                    }
                    
                    // Fallback genérico para Polylines, Lines ou Arcos
                    if (dbObj is Curve curve)
                    {
                        // For generic curves the station is the length along the curve from its
                        // start to the closest point; extend is false, so a click beyond an end
                        // maps to that end. Example: a 100 m line clicked 5 m past its far end
                        // gives 100, and its start gives 0.
                        var closestPt = curve.GetClosestPointTo(promptPointResult.Value, false);
                        return curve.GetDistAtPoint(closestPt);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao capturar estaca por clique.", ex);
            }

            return null;
        }
        /// <summary>
        /// Lists each id the Civil 3D document reports as an alignment, with name and start and end
        /// stations. Ids that do not open as Alignment are skipped, and an exception leaves the
        /// items already added in the returned list.
        /// </summary>
        public static List<AlignmentItem> GetAllAlignments()
        {
            var list = new List<AlignmentItem>();

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return list;

                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    // The ids come from the Civil 3D document while the transaction belongs to the
                    // AutoCAD document; both refer to the same active drawing.
                    var alignmentIds = CivilApplication.ActiveDocument.GetAlignmentIds();
                    foreach (ObjectId id in alignmentIds)
                    {
                        var al = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (al != null)
                        {
                            list.Add(new AlignmentItem
                            {
                                Id = id,
                                Name = al.Name,
                                StartingStation = al.StartingStation,
                                EndingStation = al.EndingStation
                            });
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao buscar lista de alinhamentos.", ex);
            }

            return list;
        }

        /// <summary>
        /// Follows the same pattern as GetAllAlignments for surfaces: each id that opens as a
        /// Surface becomes a SurfaceItem with id and name only, and an error returns the partial
        /// list.
        /// </summary>
        public static List<SurfaceItem> GetAllSurfaces()
        {
            var list = new List<SurfaceItem>();

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return list;

                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var surfaceIds = CivilApplication.ActiveDocument.GetSurfaceIds();
                    foreach (ObjectId id in surfaceIds)
                    {
                        var sf = tr.GetObject(id, OpenMode.ForRead) as Surface;
                        if (sf != null)
                        {
                            list.Add(new SurfaceItem
                            {
                                Id = id,
                                Name = sf.Name
                            });
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao buscar lista de superfícies.", ex);
            }

            return list;
        }

        /// <summary>
        /// Ids of the preview entities now in the drawing, shared by UpdateRealTimePreview,
        /// ClearPreview, ClearPreviewEntities and, through ClearPreview, ApplyMarking. Being
        /// static, it tracks one preview set at a time.
        /// </summary>
        private static ObjectIdCollection _previewObjects = new ObjectIdCollection();

        /// <summary>
        /// Renderiza o preview no canvas com transparência.
        /// </summary>
        public static void UpdateRealTimePreview(IMarkingStrategy strategy, ObjectId alignmentId, MarkingConfig config)
        {
            // Each call rebuilds the preview: the old entities are erased, the strategy draws
            // again in the same transaction, and the result is restyled on the preview layer. The
            // document is locked around the transaction so the database can be written from this
            // call.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || strategy == null) return;

            using (doc.LockDocument())
            {
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    ObjectIdCollection previousPreview = _previewObjects;
                    try
                    {
                        // The previous preview is removed inside the same transaction as the new
                        // one, so an abort leaves the old preview in place, with its ids kept.
                        ClearPreviewEntities(tr);

                        // Criar layer de preview se não existir
                        string previewLayer = "_RenreBex_Preview";
                        // The strategy's colour index is applied only when the preview layer is
                        // created; later calls leave an existing layer's colour alone.
                        EnsureLayerExists(tr, doc.Database, previewLayer, (short)strategy.DefaultColorIndex);
                        // The layer filter is added to the database's filter tree without using
                        // the transaction, so an abort below does not remove it.
                        EnsureLayerFilterExists(doc.Database, "RenreBex", "RenreBex-*");

                        // Desenha a geometria em memória
                        _previewObjects = strategy.Draw(tr, alignmentId, config);
                        // Draw may return null. The list is recreated so that the styling, the
                        // marker and the next clear still work.
                        if (_previewObjects == null) _previewObjects = new ObjectIdCollection();

                        // Marcador visual da linha entre os dois pontos
                        if (config.Mode == InsertionMode.ByTwoPoints)
                        {
                            // The marker is appended to the current space and added to
                            // _previewObjects, so the next clear erases it along with the strategy
                            // geometry.
                            var space = tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                            var marker = new Polyline();
                            // Only X and Y of the configured points are used; the marker is a
                            // two-vertex polyline with no bulge at the default elevation.
                            marker.AddVertexAt(0, new Point2d(config.Point1.X, config.Point1.Y), 0, 0.0, 0.0);
                            marker.AddVertexAt(1, new Point2d(config.Point2.X, config.Point2.Y), 0, 0.0, 0.0);
                            marker.ColorIndex = 6; // Cor magenta para preview
                            // Colour index 6 is set on the entity itself, so it survives the layer
                            // change made by ApplyPreviewProperties; the 0.1 constant width draws
                            // it as a narrow band.
                            marker.ConstantWidth = 0.1;
                            space.AppendEntity(marker);
                            tr.AddNewlyCreatedDBObject(marker, true);
                            _previewObjects.Add(marker.ObjectId);
                        }

                        // Aplica estilo do preview
                        ApplyPreviewProperties(tr, _previewObjects, previewLayer);

                        // The graphics flush is queued before Commit so the new entities get
                        // drawn; UpdateScreen runs after the transaction, whether it committed or
                        // aborted.
                        doc.TransactionManager.QueueForGraphicsFlush();
                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("[Civil3DService] Falha ao renderizar Preview em tempo real.", ex);
                        tr.Abort();
                        _previewObjects = previousPreview;
                    }
                }
                doc.Editor.UpdateScreen();
            }
        }

        /// <summary>
        /// Aplica a marcação no projeto final, persistindo os dados definitivamente.
        /// </summary>
        public static double ApplyMarking(IMarkingStrategy strategy, ObjectId alignmentId, MarkingConfig config)
        {
            // Commits the strategy's geometry as final marking in one transaction. With
            // ProjectToSurface and a surface id, a flat copy forms a _2D block and the originals
            // are replaced by surface meshes for a _3D block; otherwise the originals form one
            // unsuffixed 2D block. Nothing is committed when Draw returns no ids or anything
            // throws.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || strategy == null) return 0;

            // The preview is erased in its own committed transaction first, so preview entities
            // are neither mixed into this pass nor left next to the final geometry.
            ClearPreview();
            double totalSimulatedArea = 0;

            Logger.Info($"[Civil3DService] Aplicando marcação: {strategy.DisplayName}");

            using (doc.LockDocument())
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                try
                {
                    // Criar layer definitiva da estratégia se não existir
                    string layerName = $"RenreBex-{strategy.DisplayName}";
                    // The strategy layer RenreBex-<DisplayName> is created so the RenreBex-*
                    // filter lists it; the entities themselves are later put on the configured 2D
                    // layer or replaced by meshes on the 3D layer.
                    EnsureLayerExists(tr, doc.Database, layerName, (short)strategy.DefaultColorIndex);
                    EnsureLayerFilterExists(doc.Database, "RenreBex", "RenreBex-*");

                    // Desenha a geometria definitiva
                    var createdIds = strategy.Draw(tr, alignmentId, config);
                    // Settings supply the 2D layer name and the 2D and 3D property set names used
                    // below.
                    var settings = SettingsManager.Load();

                    // An empty Draw result aborts the transaction, which also rolls back the
                    // layers created above.
                    if (createdIds.Count > 0)
                    {
                        if (config.ProjectToSurface && config.TargetSurfaceId != ObjectId.Null)
                        {
                            // Geramos duas cópias das entidades: uma 2D plana e outra 3D projetada
                            var clonedIds = new ObjectIdCollection();
                            var mapping = new IdMapping();
                            // The mapping links each drawn id to its copy in the current space.
                            // clonedIds stays index-aligned with createdIds, holding Null where no
                            // copy was mapped, because CreateBlocksForStrategy splits both lists
                            // by position.
                            doc.Database.DeepCloneObjects(createdIds, doc.Database.CurrentSpaceId, mapping, false);

                            // Coleta os IDs clonados para a cópia 2D (planar)
                            foreach (ObjectId id in createdIds)
                            {
                                if (mapping.Contains(id))
                                {
                                    clonedIds.Add(mapping[id].Value);
                                }
                                else
                                {
                                    clonedIds.Add(ObjectId.Null);
                                }
                            }

                            // Atribui a camada 2D configurada para a cópia clonada (que permanece em 2D)
                            EnsureLayerExists(tr, doc.Database, settings.TargetLayer2D, (short)strategy.DefaultColorIndex);
                            // The copies keep the flat geometry on the configured 2D layer; the
                            // originals are what gets projected.
                            foreach (ObjectId id in clonedIds)
                            {
                                if (id != ObjectId.Null)
                                {
                                    if (tr.GetObject(id, OpenMode.ForWrite) is Entity ent2D)
                                        ent2D.Layer = settings.TargetLayer2D;
                                }
                            }

                            // Projeta as formas definitivas originais para o relevo da superfície
                            ProjectObjectsToSurface(tr, doc.Database, createdIds, config.TargetSurfaceId, config);

                            // Cria dois blocos BIM separados (um para 2D e outro para 3D)
                            CreateBlocksForStrategy(tr, doc.Database, strategy, clonedIds, config, alignmentId, settings.TargetPropertySetName2D, "_2D");
                            // createdIds now holds mesh ids or Null in the originals' positions,
                            // because ProjectObjectsToSurface rewrote it in place, so the same
                            // position-based split applies to the _3D block.
                            CreateBlocksForStrategy(tr, doc.Database, strategy, createdIds, config, alignmentId, settings.TargetPropertySetName3D, "_3D");

                            tr.Commit();
                            Logger.Info("[Civil3DService] Aplicação dupla da marcação (Bloco 2D e Bloco 3D separados) salva com sucesso.");
                        }
                        else
                        {
                            // Apenas um bloco 2D comum sem projeção
                            EnsureLayerExists(tr, doc.Database, settings.TargetLayer2D, (short)strategy.DefaultColorIndex);
                            // Without projection, the drawn entities themselves move to the 2D
                            // layer and form a block with an empty suffix.
                            foreach (ObjectId id in createdIds)
                            {
                                if (tr.GetObject(id, OpenMode.ForWrite) is Entity ent)
                                    ent.Layer = settings.TargetLayer2D;
                            }

                            CreateBlocksForStrategy(tr, doc.Database, strategy, createdIds, config, alignmentId, settings.TargetPropertySetName2D, "");

                            tr.Commit();
                            Logger.Info("[Civil3DService] Aplicação da marcação (Apenas 2D) salva com sucesso.");
                        }
                    }
                    else
                    {
                        Logger.Info("[Civil3DService] Draw retornou vazio. Nada foi aplicado.");
                        tr.Abort();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("[Civil3DService] Fatal Error interceptado no ApplyMarking!", ex);
                    // The innermost exception's message is logged on its own so the root cause is
                    // visible next to the outer error.
                    Logger.Error(ex.GetBaseException().Message, null);
                    tr.Abort();
                }
            }

            // Focus returns to the drawing whatever the outcome.
            Utils.SetFocusToDwgView();
            return totalSimulatedArea;
        }

        /// <summary>
        /// Groups ids into blocks by position, relying on each strategy's layout of its Draw output
        /// and on the counts and areas it recorded during that Draw. LdpMarking puts symbol objects
        /// last, Ftp1Marking and Ftp2Marking put LRE groups first, and FaixaElevadaMarking,
        /// MccMarking and LombadaBaseMarking put LRE groups last. All blocks in one call share the
        /// property set definition and the suffix; LRE blocks use retentionConfig and the others
        /// the caller's config.
        /// </summary>
        private static void CreateBlocksForStrategy(Transaction tr, Database db, IMarkingStrategy strategy, ObjectIdCollection ids, MarkingConfig config, ObjectId alignmentId, string psdName, string suffix)
        {
            // Retention-line blocks always carry the colour name "Branca", the LRE material and
            // the retention colour index; their width is the retention width. Points, stations,
            // surface and mode come from the calling config.
            var retentionConfig = new MarkingConfig {
                ColorName = "Branca",
                ColorIndex = config.RetentionColorIndex,
                Material = MarkingMaterialManager.Load().GetMaterialForStrategy("LRE", "Tinta Acrílica"),
                Width = config.RetentionWidth,
                RetentionWidth = config.RetentionWidth,
                Point1 = config.Point1,
                Point2 = config.Point2,
                StartStation = config.StartStation,
                EndStation = config.EndStation,
                LateralOffset = config.LateralOffset,
                ProjectToSurface = config.ProjectToSurface,
                TargetSurfaceId = config.TargetSurfaceId,
                Mode = config.Mode,
                HatchPattern = config.HatchPattern
            };

            // The definition is created or completed before any block is built, so every block
            // below can reference it.
            ObjectId psdId = EnsurePropertySetDefinition(tr, db, psdName);

            // The type checks run in order, and a strategy matching none of them falls through to
            // a single generic block.
            if (strategy is RoadMarking.Strategies.Transversais.LdpMarking ldpMarking)
            {
                if (ldpMarking.SipSymbolObjectCount > 0)
                {
                    var symbolIds = new ObjectIdCollection();
                    var strokeIds = new ObjectIdCollection();
                    // Example: 10 ids with SipSymbolObjectCount 3 give splitIndex 7, so ids 0-6
                    // form the LDP_Tracado block and ids 7-9 the SIP block; a count above
                    // ids.Count makes splitIndex negative and sends every id to SIP.
                    int splitIndex = ids.Count - ldpMarking.SipSymbolObjectCount;
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (i >= splitIndex) symbolIds.Add(ids[i]);
                        else strokeIds.Add(ids[i]);
                    }
                    
                    if (strokeIds.Count > 0)
                    {
                        CreateBimBlock(tr, db, strokeIds, "LDP_Tracado" + suffix, ldpMarking.LastLdpArea, psdId, strategy.DisplayName, config, alignmentId);
                    }
                    
                    if (symbolIds.Count > 0)
                    {
                        CreateBimBlock(tr, db, symbolIds, "SIP" + suffix, ldpMarking.LastSipSymbolArea, psdId, "Símbolo R-2", config, alignmentId);
                    }
                }
                else
                {
                    // With no symbol objects, all ids form one stroke block with the LDP area.
                    CreateBimBlock(tr, db, ids, "LDP_Tracado" + suffix, ldpMarking.LastLdpArea, psdId, strategy.DisplayName, config, alignmentId);
                }
            }
            else if (strategy is RoadMarking.Strategies.Transversais.Ftp1Marking ftp1)
            {
                // offset walks ids from the start: each LRE group takes the next
                // LreObjectCounts[i] ids and the rest form FTP-1. Example: counts [2, 3] with 8
                // ids give LRE blocks of ids 0-1 and 2-4 and an FTP-1 block of 5-7. The offset <
                // ids.Count guard stops a short list from overrunning; later groups then get fewer
                // or no ids, and empty ones are skipped.
                int offset = 0;
                if (ftp1.LreObjectCounts.Count > 0)
                {
                    for (int i = 0; i < ftp1.LreObjectCounts.Count; i++)
                    {
                        int count = ftp1.LreObjectCounts[i];
                        var lreIds = new ObjectIdCollection();
                        for (int j = 0; j < count; j++)
                        {
                            if (offset < ids.Count) lreIds.Add(ids[offset++]);
                        }
                        if (lreIds.Count > 0)
                        {
                            // LastLreAreas is read in step with LreObjectCounts, so the i-th group
                            // gets the i-th recorded area.
                            CreateBimBlock(tr, db, lreIds, "LRE" + suffix, ftp1.LastLreAreas[i], psdId, "Linha de Retenção", retentionConfig, alignmentId);
                        }
                    }
                }

                var ftpIds = new ObjectIdCollection();
                while (offset < ids.Count) ftpIds.Add(ids[offset++]);
                if (ftpIds.Count > 0)
                {
                    CreateBimBlock(tr, db, ftpIds, "FTP-1" + suffix, ftp1.LastFtpArea, psdId, strategy.DisplayName, config, alignmentId);
                }
            }
            else if (strategy is RoadMarking.Strategies.Transversais.Ftp2Marking ftp2)
            {
                // Uses the same front-loaded layout as FTP-1, with the remainder forming an FTP-2
                // block.
                int offset = 0;
                if (ftp2.LreObjectCounts.Count > 0)
                {
                    for (int i = 0; i < ftp2.LreObjectCounts.Count; i++)
                    {
                        int count = ftp2.LreObjectCounts[i];
                        var lreIds = new ObjectIdCollection();
                        for (int j = 0; j < count; j++)
                        {
                            if (offset < ids.Count) lreIds.Add(ids[offset++]);
                        }
                        if (lreIds.Count > 0)
                        {
                            CreateBimBlock(tr, db, lreIds, "LRE" + suffix, ftp2.LastLreAreas[i], psdId, "Linha de Retenção", retentionConfig, alignmentId);
                        }
                    }
                }

                var ftpIds = new ObjectIdCollection();
                while (offset < ids.Count) ftpIds.Add(ids[offset++]);
                if (ftpIds.Count > 0)
                {
                    CreateBimBlock(tr, db, ftpIds, "FTP-2" + suffix, ftp2.LastFtpArea, psdId, strategy.DisplayName, config, alignmentId);
                }
            }
            else if (strategy is RoadMarking.Strategies.Transversais.FaixaElevadaMarking faixaElevada)
            {
                // Here the LRE groups sit at the end, so their total is subtracted from ids.Count
                // to find where the FaixaElevada polylines stop. Example: 9 ids with counts [2, 2]
                // give faixaCount 5, so ids 0-4 form FaixaElevada and the LRE blocks take 5-6 and
                // 7-8.
                int totalLreCount = 0;
                foreach (var count in faixaElevada.LreObjectCounts) totalLreCount += count;

                // Polilinhas da faixa elevada ficam no seu início:
                var faixaIds = new ObjectIdCollection();
                int faixaCount = ids.Count - totalLreCount;
                for (int i = 0; i < faixaCount; i++) faixaIds.Add(ids[i]);
                if (faixaIds.Count > 0)
                {
                    CreateBimBlock(tr, db, faixaIds, "FaixaElevada" + suffix, faixaElevada.LastFaixaElevadaArea, psdId, strategy.DisplayName, config, alignmentId);
                }

                // As LREs das rampas ficam no final
                if (faixaElevada.LreObjectCounts.Count > 0)
                {
                    // offset starts right after the main polylines, so the LRE groups are read in
                    // order from there.
                    int offset = faixaCount;
                    for (int i = 0; i < faixaElevada.LreObjectCounts.Count; i++)
                    {
                        int count = faixaElevada.LreObjectCounts[i];
                        var lreIds = new ObjectIdCollection();
                        for (int j = 0; j < count; j++)
                        {
                            if (offset < ids.Count) lreIds.Add(ids[offset++]);
                        }
                        if (lreIds.Count > 0)
                        {
                            CreateBimBlock(tr, db, lreIds, "LRE" + suffix, faixaElevada.LastLreAreas[i], psdId, "Linha de Retenção", retentionConfig, alignmentId);
                        }
                    }
                }
            }
            else if (strategy is RoadMarking.Strategies.Transversais.MccMarking mcc)
            {
                // Uses the same tail layout as FaixaElevada: MCC polylines first, then each LRE
                // group in order.
                int totalLreCount = 0;
                foreach (var count in mcc.LreObjectCounts) totalLreCount += count;

                var mccIds = new ObjectIdCollection();
                int mccCount = ids.Count - totalLreCount;
                for (int i = 0; i < mccCount; i++) mccIds.Add(ids[i]);
                if (mccIds.Count > 0)
                {
                    CreateBimBlock(tr, db, mccIds, "MCC" + suffix, mcc.LastMccArea, psdId, strategy.DisplayName, config, alignmentId);
                }

                if (mcc.LreObjectCounts.Count > 0)
                {
                    int offset = mccCount;
                    for (int i = 0; i < mcc.LreObjectCounts.Count; i++)
                    {
                        int count = mcc.LreObjectCounts[i];
                        var lreIds = new ObjectIdCollection();
                        for (int j = 0; j < count; j++)
                        {
                            if (offset < ids.Count) lreIds.Add(ids[offset++]);
                        }
                        if (lreIds.Count > 0)
                        {
                            CreateBimBlock(tr, db, lreIds, "LRE" + suffix, mcc.LastLreAreas[i], psdId, "Linha de Retenção", retentionConfig, alignmentId);
                        }
                    }
                }
            }
            else if (strategy is RoadMarking.Strategies.Transversais.LombadaBaseMarking lombada)
            {
                // Uses the same tail layout again, for LombadaBaseMarking and any type derived
                // from it.
                int totalLreCount = 0;
                foreach (var count in lombada.LreObjectCounts) totalLreCount += count;

                var lombadaIds = new ObjectIdCollection();
                int lombadaCount = ids.Count - totalLreCount;
                for (int i = 0; i < lombadaCount; i++) lombadaIds.Add(ids[i]);
                if (lombadaIds.Count > 0)
                {
                    CreateBimBlock(tr, db, lombadaIds, "Lombada" + suffix, lombada.LastLombadaArea, psdId, strategy.DisplayName, config, alignmentId);
                }

                if (lombada.LreObjectCounts.Count > 0)
                {
                    int offset = lombadaCount;
                    for (int i = 0; i < lombada.LreObjectCounts.Count; i++)
                    {
                        int count = lombada.LreObjectCounts[i];
                        var lreIds = new ObjectIdCollection();
                        for (int j = 0; j < count; j++)
                        {
                            if (offset < ids.Count) lreIds.Add(ids[offset++]);
                        }
                        if (lreIds.Count > 0)
                        {
                            CreateBimBlock(tr, db, lreIds, "LRE" + suffix, lombada.LastLreAreas[i], psdId, "Linha de Retenção", retentionConfig, alignmentId);
                        }
                    }
                }
            }
            else
            {
                // Every other strategy produces one block of all ids, with the area computed by
                // the strategy from those ids within this transaction.
                double area = strategy.CalculateArea(tr, ids);
                CreateBimBlock(tr, db, ids, "Marcação" + suffix, area, psdId, strategy.DisplayName, config, alignmentId);
            }
        }

        /// <summary>
        /// Projeta uma coleção de polylines sobre a superfície TIN selecionada, usando SubDMesh.
        /// Calcula um ZOffset baseado em aninhamento de polígonos para garantir a ordem das camadas de pintura na projeção.
        /// </summary>
        private static void ProjectObjectsToSurface(Transaction tr, Database db, ObjectIdCollection ids, ObjectId surfaceId, MarkingConfig config = null)
        {
            // Works in place on ids: each polyline that gets a mesh has its slot replaced by the
            // mesh id, and callers rely on positions staying fixed. Any exception is logged and
            // swallowed, so the caller continues with whatever slots were already rewritten.
            try
            {
                if (surfaceId == ObjectId.Null) return;
                var surface = tr.GetObject(surfaceId, OpenMode.ForRead) as Surface;
                if (surface == null) return;

                // Meshes always go to model space, whereas ApplyMarking clones the flat copies
                // into the current space.
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // Passo 1: Coletar todos os polígonos fechados e calcular seus pontos e áreas
                var polys = new List<PolyInfo>();
                for (int i = 0; i < ids.Count; i++)
                {
                    var pline = tr.GetObject(ids[i], OpenMode.ForRead) as Polyline;
                    // Only closed polylines with at least three vertices take part in the nesting
                    // analysis; every other entity keeps an offset of 0.
                    if (pline != null && pline.Closed && pline.NumberOfVertices > 2)
                    {
                        var pts = new List<Point2d>();
                        double cx = 0, cy = 0;
                        for (int j = 0; j < pline.NumberOfVertices; j++)
                        {
                            var pt = pline.GetPoint2dAt(j);
                            pts.Add(pt);
                            cx += pt.X;
                            cy += pt.Y;
                        }
                        // The centroid is the plain mean of the vertices, not the area centroid.
                        // Example: the square (0,0), (2,0), (2,2), (0,2) gives (1,1).
                        var centroid = new Point2d(cx / pline.NumberOfVertices, cy / pline.NumberOfVertices);
                        polys.Add(new PolyInfo
                        {
                            Id = pline.ObjectId,
                            Area = pline.Area,
                            Pts = pts,
                            Centroid = centroid,
                            ZOffset = 0.0
                        });
                    }
                }

                // Passo 2: Ordenar por área decrescente para construir a hierarquia de camadas
                polys.Sort((a, b) => b.Area.CompareTo(a.Area));

                // Passo 3: Determinar estaticamente o contorno em que cada polígono está aninhado
                for (int i = 0; i < polys.Count; i++)
                {
                    // With polys sorted by area descending, scanning j from i-1 downward tests the
                    // smallest larger polygon first, so the first container found is the innermost
                    // one and this polygon sits 0.01 above it. Example: an outer shape of area 10
                    // (offset 0), a shape of area 4 inside it (0.01), and a shape of area 1 inside
                    // both takes 0.02 from the middle one. Containment is judged by the centroid
                    // alone.
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (IsPointInPolygon(polys[i].Centroid, polys[j].Pts))
                        {
                            polys[i].ZOffset = polys[j].ZOffset + 0.01; // Camada acima a cada aninhamento
                            break;
                        }
                    }
                }

                // The map lets the projection loop, which follows the original id order, look up
                // each polygon's offset by id.
                var zOffsetMap = new Dictionary<ObjectId, double>();
                foreach (var p in polys)
                {
                    zOffsetMap[p.Id] = p.ZOffset;
                }

                // Passo 4: Executar a projeção individualmente aplicando o respectivo ZOffset calculado
                for (int i = 0; i < ids.Count; i++)
                {
                    // The entity is opened for write because it is erased once its mesh exists, or
                    // in the final erase step.
                    var ent = tr.GetObject(ids[i], OpenMode.ForWrite) as Entity;
                    if (ent is Polyline pline)
                    {
                        // Settings give SampleStep, DeltaElevation, DetailedProjection and the 3D
                        // target layer.
                        var settings = SettingsManager.Load();
                        double zOffset = 0.0;
                        if (zOffsetMap.ContainsKey(pline.ObjectId))
                        {
                            zOffset = zOffsetMap[pline.ObjectId];
                        }

                        // Polylines with a constant width become a ribbon mesh along their
                        // centreline, open or closed; the width branch is checked before the
                        // closed-polygon branches.
                        if (pline.ConstantWidth > 0)
                        {
                            double width = pline.ConstantWidth;
                            double halfWidth = width / 2.0;

                            var points3d = new Point3dCollection();
                            var faceArray = new Int32Collection();

                            int vertexIndex = 0;
                            double totalLength = pline.Length;
                            // This is the sampling distance along the centreline, never below 0.05
                            // drawing units.
                            double step = Math.Max(settings.SampleStep, 0.05);
                            double currentDist = 0.0;

                            // Trace: length 1.0 with step 0.4 samples at 0, 0.4 and 0.8; the next
                            // value, 1.2, is clamped to 0.999, sampled, and ends the loop, giving
                            // 4 cross-sections, 8 vertices and 3 quads.
                            while (true)
                            {
                                Point3d ptCenter;
                                try
                                {
                                    // If a point cannot be evaluated at the current distance,
                                    // sampling stops and the mesh is built from the cross-sections
                                    // gathered so far.
                                    ptCenter = pline.GetPointAtDist(currentDist);
                                }
                                catch
                                {
                                    break;
                                }

                                // Calcula vetor normal
                                Vector3d tangent = Vector3d.XAxis;
                                try
                                {
                                    // The tangent comes from the first derivative at the matching
                                    // parameter. If that throws, a chord from 0.01 before to 0.01
                                    // after the distance is used, and a zero result falls back to
                                    // the X axis so GetNormal never receives a zero vector.
                                    tangent = pline.GetFirstDerivative(pline.GetParameterAtDistance(currentDist));
                                }
                                catch
                                {
                                    try
                                    {
                                        var pA = pline.GetPointAtDist(Math.Max(0, currentDist - 0.01));
                                        var pB = pline.GetPointAtDist(Math.Min(totalLength, currentDist + 0.01));
                                        tangent = pB - pA;
                                    }
                                    catch { }
                                }

                                if (tangent.Length == 0) tangent = Vector3d.XAxis;
                                var normal2d = new Vector2d(tangent.X, tangent.Y).GetNormal();
                                // Rotating the unit tangent (x, y) to (y, -x) gives the right-hand
                                // perpendicular, so p1 lies half the width to the right of the
                                // centreline and p2 to the left. Example: heading along +X gives
                                // the perpendicular (0, -1).
                                var perpendicular = new Vector2d(normal2d.Y, -normal2d.X);

                                Point2d p1 = new Point2d(ptCenter.X, ptCenter.Y) + (perpendicular * halfWidth);
                                Point2d p2 = new Point2d(ptCenter.X, ptCenter.Y) - (perpendicular * halfWidth);

                                // Altura aderente à TIN
                                double z1 = 0.0;
                                double z2 = 0.0;
                                // Each edge point takes the surface elevation plus DeltaElevation
                                // plus the nesting offset; where the surface gives no elevation,
                                // the point is placed at Z 0.
                                try { z1 = surface.FindElevationAtXY(p1.X, p1.Y) + settings.DeltaElevation + zOffset; }
                                catch { z1 = 0.0; }
                                try { z2 = surface.FindElevationAtXY(p2.X, p2.Y) + settings.DeltaElevation + zOffset; }
                                catch { z2 = 0.0; }

                                points3d.Add(new Point3d(p1.X, p1.Y, z1));
                                points3d.Add(new Point3d(p2.X, p2.Y, z2));

                                // From the second cross-section on, a quad joins the previous pair
                                // (vertexIndex-2 and -1) to the current pair (vertexIndex and +1).
                                // The corners are listed as previous right, previous left, current
                                // left, current right, so they run round the quad instead of
                                // across it.
                                if (vertexIndex >= 2)
                                {
                                    int idx_prev_p2 = vertexIndex - 2;
                                    int idx_prev_p1 = vertexIndex - 1;
                                    int idx_curr_p1 = vertexIndex;
                                    int idx_curr_p2 = vertexIndex + 1;

                                    faceArray.Add(4); // Face quadrilateral
                                    faceArray.Add(idx_prev_p2);
                                    faceArray.Add(idx_prev_p1);
                                    faceArray.Add(idx_curr_p2);
                                    faceArray.Add(idx_curr_p1);
                                }

                                vertexIndex += 2;
                                // The 0.001 tolerance ends the loop at the clamped last sample
                                // instead of stepping once more.
                                if (currentDist >= totalLength - 0.001) break;

                                currentDist += step;
                                if (currentDist > totalLength)
                                {
                                    currentDist = totalLength - 0.001;
                                }
                            }

                            var subDMesh = new SubDMesh();
                            // The last argument is the smoothing level; 0 keeps the sampled faces
                            // unsmoothed.
                            subDMesh.SetSubDMesh(points3d, faceArray, 0);

                            string targetLayer = settings.TargetLayer3D;
                            // The 3D layer is created with the polyline's colour index if missing,
                            // and the mesh also copies the polyline's colour.
                            EnsureLayerExists(tr, db, targetLayer, (short)pline.ColorIndex);
                            subDMesh.Layer = targetLayer;
                            subDMesh.Color = pline.Color;

                            space.AppendEntity(subDMesh);
                            tr.AddNewlyCreatedDBObject(subDMesh, true);

                            // The slot now holds the mesh id at the same position, which the block
                            // grouping in CreateBlocksForStrategy relies on.
                            ids[i] = subDMesh.ObjectId;

                            pline.Erase();
                        }
                        else if (pline.Closed && pline.NumberOfVertices > 2)
                        {
                            // Projeção Detalhada para Polígonos 4 vértices retangulares (seccionando em fatias para seguir relevo)
                            if (settings.DetailedProjection && pline.NumberOfVertices == 4)
                            {
                                // With DetailedProjection, a closed four-vertex polyline is cut
                                // into strips so the mesh follows the ground between its corners;
                                // vertices are taken as running round the shape in order.
                                var p0 = pline.GetPoint2dAt(0);
                                var p1 = pline.GetPoint2dAt(1);
                                var p2 = pline.GetPoint2dAt(2);
                                var p3 = pline.GetPoint2dAt(3);

                                double d01 = p0.GetDistanceTo(p1);
                                double d12 = p1.GetDistanceTo(p2);

                                Point2d left1, right1, left2, right2;
                                // The longer of edges 0-1 and 1-2 sets the slicing direction.
                                // Points are interpolated along that edge and its opposite,
                                // pairing p0-p1 with p3-p2, or p1-p2 with p0-p3.
                                if (d01 > d12)
                                {
                                    left1 = p0; right1 = p1; left2 = p3; right2 = p2;
                                }
                                else
                                {
                                    left1 = p1; right1 = p2; left2 = p0; right2 = p3;
                                }

                                double lengthL = left1.GetDistanceTo(right1);
                                double stepL = Math.Max(settings.SampleStep, 0.1);
                                // Example: a long side of 2.5 with step 1 gives Ceiling(2.5) = 3
                                // steps, so factors 0, 1/3, 2/3 and 1 produce 4 cross-sections and
                                // 3 quads. The step is at least 0.1 and at least one step is
                                // always made.
                                int numSteps = (int)Math.Ceiling(lengthL / stepL);
                                if (numSteps < 1) numSteps = 1;

                                var points3d = new Point3dCollection();
                                var faceArray = new Int32Collection();

                                for (int k = 0; k <= numSteps; k++)
                                {
                                    double factor = (double)k / numSteps;
                                    Point2d p_left = left1 + (right1 - left1) * factor;
                                    Point2d p_right = left2 + (right2 - left2) * factor;

                                    double z_left = 0.0;
                                    double z_right = 0.0;

                                    // Here a failed elevation lookup falls back to the nesting
                                    // offset alone, not to 0.
                                    try { z_left = surface.FindElevationAtXY(p_left.X, p_left.Y) + settings.DeltaElevation + zOffset; }
                                    catch { z_left = zOffset; }

                                    try { z_right = surface.FindElevationAtXY(p_right.X, p_right.Y) + settings.DeltaElevation + zOffset; }
                                    catch { z_right = zOffset; }

                                    points3d.Add(new Point3d(p_left.X, p_left.Y, z_left));
                                    points3d.Add(new Point3d(p_right.X, p_right.Y, z_right));

                                    // Faces join cross-section k-1 to cross-section k; each
                                    // cross-section adds two vertices, so its first point sits at
                                    // index 2k.
                                    if (k > 0)
                                    {
                                        int curr_left = k * 2;
                                        int curr_right = curr_left + 1;
                                        int prev_left = curr_left - 2;
                                        int prev_right = curr_right - 2;

                                        faceArray.Add(4); // Face quadrilateral
                                        faceArray.Add(prev_left);
                                        faceArray.Add(prev_right);
                                        faceArray.Add(curr_right);
                                        faceArray.Add(curr_left);
                                    }
                                }

                                var subDMesh = new SubDMesh();
                                subDMesh.SetSubDMesh(points3d, faceArray, 0);

                                string targetLayer = settings.TargetLayer3D;
                                EnsureLayerExists(tr, db, targetLayer, (short)pline.ColorIndex);
                                subDMesh.Layer = targetLayer;
                                subDMesh.Color = pline.Color;

                                space.AppendEntity(subDMesh);
                                tr.AddNewlyCreatedDBObject(subDMesh, true);

                                ids[i] = subDMesh.ObjectId;
                                pline.Erase();
                            }
                            else
                            {
                                // Any other closed polygon gets one draped vertex per polyline
                                // vertex and is filled by ear clipping. contourPts2d and points3d
                                // are filled in the same order, so the triangle indices address
                                // both.
                                var contourPts2d = new List<Point2d>();
                                var points3d = new Point3dCollection();

                                for (int v = 0; v < pline.NumberOfVertices; v++)
                                {
                                    var p2d = pline.GetPoint2dAt(v);
                                    contourPts2d.Add(p2d);

                                    // A vertex with no surface elevation is placed at the nesting
                                    // offset alone.
                                    try
                                    {
                                        double elev = surface.FindElevationAtXY(p2d.X, p2d.Y) + settings.DeltaElevation + zOffset;
                                        points3d.Add(new Point3d(p2d.X, p2d.Y, elev));
                                    }
                                    catch
                                    {
                                        points3d.Add(new Point3d(p2d.X, p2d.Y, zOffset));
                                    }
                                }

                                // Triangulação por Ear Clipping respeitando o côncavo/convexo local
                                var triangles = Triangulate(contourPts2d);
                                // At least one triangle (three indices) is needed; otherwise no
                                // mesh is made and the polyline is left to the erase step below.
                                if (triangles.Count >= 3)
                                {
                                    var faceArray = new Int32Collection();
                                    for (int v = 0; v < triangles.Count; v += 3)
                                    {
                                        faceArray.Add(3); // Triangle
                                        faceArray.Add(triangles[v]);
                                        faceArray.Add(triangles[v + 1]);
                                        faceArray.Add(triangles[v + 2]);
                                    }

                                    var subDMesh = new SubDMesh();
                                    subDMesh.SetSubDMesh(points3d, faceArray, 0);

                                    string targetLayer = settings.TargetLayer3D;
                                    EnsureLayerExists(tr, db, targetLayer, (short)pline.ColorIndex);
                                    subDMesh.Layer = targetLayer;
                                    subDMesh.Color = pline.Color;

                                    space.AppendEntity(subDMesh);
                                    tr.AddNewlyCreatedDBObject(subDMesh, true);

                                    ids[i] = subDMesh.ObjectId;

                                    pline.Erase();
                                }
                            }
                        }
                    }
                    // Anything not replaced by a mesh is erased here and its slot set to Null:
                    // non-polyline entities, open polylines without width, polylines with too few
                    // vertices, and polygons that yielded no triangle. After a completed loop, the
                    // list holds only mesh ids and Nulls.
                    if (ent != null && !ent.IsErased)
                    {
                        ent.Erase();
                        ids[i] = ObjectId.Null;
                    }
                }

                Logger.Info($"[Civil3DService] Projetada(s) malha(s) na superfície '{surface.Name}'.");
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao projetar na TinSurface.", ex);
            }
        }

        /// <summary>
        /// Ear-clipping triangulation returning contour indices in threes. V holds the remaining
        /// vertex positions in counter-clockwise order; each ear found adds one triangle and drops
        /// its middle vertex, so a completed n-vertex polygon yields n-2 triangles. Example: a
        /// square gives 2 triangles and 6 indices.
        /// </summary>
        private static List<int> Triangulate(List<Point2d> contour)
        {
            var indices = new List<int>();
            int n = contour.Count;
            if (n < 3) return indices;

            var V = new List<int>();
            // A positive signed area means the contour already runs counter-clockwise; otherwise V
            // is filled in reverse so Snip's convexity test always sees counter-clockwise turns.
            if (GetArea(contour) > 0.0)
            {
                for (int i = 0; i < n; i++) V.Add(i);
            }
            else
            {
                for (int i = 0; i < n; i++) V.Add((n - 1) - i);
            }

            int nv = n;
            // count allows 2*nv tries without finding an ear. When it runs out, for example on a
            // self-intersecting or degenerate contour, the triangles found so far are returned and
            // may cover only part of the polygon.
            int count = 2 * nv;
            
            // mid starts at nv-1, so the first candidate is V[nv-1], V[0], V[1], and each failed
            // try shifts the window one place forward. Example: with nv 4 and mid 3 the window is
            // i 3, mid 0, i1 1.
            int mid = nv - 1;
            while (nv > 2)
            {
                if (count-- <= 0) return indices;

                // i, mid and i1 are three consecutive entries of V, wrapping around at nv.
                int i = mid;
                if (nv <= i) i = 0;
                mid = i + 1;
                if (nv <= mid) mid = 0;
                int i1 = mid + 1;
                if (nv <= i1) i1 = 0;

                // When the window is an ear, its middle entry is removed so i and i1 become
                // neighbours, and the try budget resets for the smaller polygon.
                if (Snip(contour, i, mid, i1, nv, V))
                {
                    indices.Add(V[i]);
                    indices.Add(V[mid]);
                    indices.Add(V[i1]);

                    V.RemoveAt(mid);
                    nv--;
                    count = 2 * nv;
                }
            }
            return indices;
        }

        /// <summary>
        /// Computes the signed shoelace area: positive for counter-clockwise and negative for
        /// clockwise. Example: (0,0), (1,0), (1,1), (0,1) gives +1.
        /// </summary>
        private static double GetArea(List<Point2d> contour)
        {
            int n = contour.Count;
            double A = 0.0;
            // p starts at the last vertex so the closing edge from the last point back to the
            // first is included.
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                A += (contour[p].X * contour[q].Y) - (contour[q].X * contour[p].Y);
            }
            return A * 0.5;
        }

        /// <summary>
        /// Decides whether positions u, v and w in V form an ear: the turn must be strictly convex,
        /// and no other remaining vertex may lie inside or on the triangle.
        /// </summary>
        private static bool Snip(List<Point2d> contour, int u, int v, int w, int n, List<int> V)
        {
            // A, B and C are looked up through V, so u, v and w are positions in the remaining
            // list, not contour indices.
            var A = contour[V[u]];
            var B = contour[V[v]];
            // The 1e-6 threshold in the convexity test also rejects nearly collinear corners, so
            // no zero-area triangle is emitted.
            var C = contour[V[w]];

            // Verifica se o ângulo é convexo de forma robusta usando produto vetorial escalar (Cross Product)
            if (1e-6 > ((B.X - A.X) * (C.Y - A.Y) - (B.Y - A.Y) * (C.X - A.X)))
                return false;

            // Verifica se outro vértice está dentro do triângulo usando a área/sinal de cada aresta
            for (int i = 0; i < n; i++)
            {
                // Only vertices still in V are tested (i < n). A point counts as inside when all
                // three edge cross products are non-negative, so a point lying exactly on an edge
                // also blocks the ear.
                if ((i != u) && (i != v) && (i != w))
                {
                    var P = contour[V[i]];
                    double ax = C.X - B.X; double ay = C.Y - B.Y;
                    double bx = A.X - C.X; double by = A.Y - C.Y;
                    double cx = B.X - A.X; double cy = B.Y - A.Y;
                    
                    double apx = P.X - A.X; double apy = P.Y - A.Y;
                    double bpx = P.X - B.X; double bpy = P.Y - B.Y;
                    double cpx = P.X - C.X; double cpy = P.Y - C.Y;

                    double aCROSSbp = ax * bpy - ay * bpx;
                    double cCROSSap = bx * cpy - by * cpx;
                    double bCROSScp = cx * apy - cy * apx;

                    if ((aCROSSbp >= 0.0) && (cCROSSap >= 0.0) && (bCROSScp >= 0.0))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Attaches the property set psdId to one entity and fills its twelve properties; errors
        /// are logged and leave whatever values were already set.
        /// </summary>
        private static void AttachBimDataToEntity(Transaction tr, ObjectId entityId, ObjectId psdId, string tipo, MarkingConfig config, double area, ObjectId axisId)
        {
            try
            {
                // Returns quietly when the id does not open as an Entity.
                var entRef = tr.GetObject(entityId, OpenMode.ForWrite) as Entity;
                if (entRef == null) return;

                // Anexa o Conjunto de Propriedades na entidade
                PropertyDataServices.AddPropertySet(entRef, psdId);

                var definition = tr.GetObject(psdId, OpenMode.ForRead) as PropertySetDefinition;
                // After attaching, the entity's property sets are searched for the one whose
                // definition is psdId, and only that one is written.
                var propertySetIds = PropertyDataServices.GetPropertySets(entRef);
                foreach (ObjectId psId in propertySetIds)
                {
                    var ps = tr.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                    if (ps != null && ps.PropertySetDefinition == psdId)
                    {
                        // All values start at 0, so fields that no branch fills are written as 0
                        // rather than left empty.
                        double startX = 0, startY = 0, endX = 0, endY = 0;
                        double startStation = 0, endStation = 0, length = 0;

                        // Stations and end coordinates only come from the axis in ByAlignment mode with
                        // a valid axis. In every other case the two picked points are used and
                        // both stations stay 0.
                        if (axisId != ObjectId.Null && config.Mode == InsertionMode.ByAlignment)
                        {
                            // The axis is rebuilt from its id so stations can be turned into
                            // coordinates.
                            var axis = RoadMarking.Core.Adapters.AxisFactory.Create(tr, axisId);
                            if (axis != null)
                            {
                                startStation = config.StartStation;
                                endStation = config.EndStation;
                                // Length is the station span regardless of direction. Example:
                                // stations 120 to 80 give 40.
                                length = Math.Abs(endStation - startStation);

                                // End coordinates are the axis points at each station shifted by
                                // LateralOffset; an axis the factory cannot build leaves every
                                // value at 0.
                                axis.GetPointAndOffset(startStation, config.LateralOffset, out startX, out startY);
                                axis.GetPointAndOffset(endStation, config.LateralOffset, out endX, out endY);
                            }
                        }
                        else
                        {
                            // Modo 2 pontos
                            startX = config.Point1.X;
                            startY = config.Point1.Y;
                            endX = config.Point2.X;
                            endY = config.Point2.Y;
                            // Example: points (0,0,0) and (3,4,0) give length 5; differing Z
                            // values would also count in DistanceTo.
                            length = config.Point1.DistanceTo(config.Point2);
                        }

                        // Prevenir que marcações de LRE com múltiplos trechos tenham comprimentos totais multiplicados do total porque o bloco é apenas um
                        if (tipo.IndexOf("LRE", StringComparison.OrdinalIgnoreCase) >= 0 || tipo.IndexOf("Reten", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (config.Width > 0)
                            {
                                // Example: area 1.2 m2 and width 0.4 m give length 3.0 m. The tipo
                                // "Linha de Retenção" passes the "Reten" test, and a zero width
                                // keeps the length set above.
                                length = area / config.Width;
                            }
                        }

                        // Atribui cada propriedade
                        SetPropertyValue(ps, definition, "01 - Tipo (MBST)", tipo);
                        SetPropertyValue(ps, definition, "02 - Material", config.Material);
                        SetPropertyValue(ps, definition, "03 - Cor", config.ColorName);
                        SetPropertyValue(ps, definition, "04 - Estaca Inicial", startStation);
                        SetPropertyValue(ps, definition, "05 - Coord X Inicial", startX);
                        SetPropertyValue(ps, definition, "06 - Coord Y Inicial", startY);
                        SetPropertyValue(ps, definition, "07 - Estaca Final", endStation);
                        SetPropertyValue(ps, definition, "08 - Coord X Final", endX);
                        SetPropertyValue(ps, definition, "09 - Coord Y Final", endY);
                        SetPropertyValue(ps, definition, "10 - Comprimento (m)", length);
                        SetPropertyValue(ps, definition, "11 - Largura (m)", config.Width);
                        SetPropertyValue(ps, definition, "12 - Area (m2)", area);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao injetar metadados BIM no bloco.", ex);
            }
        }

        /// <summary>
        /// Limpa todas as entidades temporárias de preview da tela.
        /// </summary>
        public static void ClearPreview()
        {
            // Erases the preview in its own locked, committed transaction and returns at once when
            // nothing is tracked. Errors are only logged.
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || _previewObjects.Count == 0) return;

                using (doc.LockDocument())
                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    ClearPreviewEntities(tr);
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Civil3DService] Erro ao limpar Preview.", ex);
            }
        }

        private static void ClearPreviewEntities(Transaction tr)
        {
            // Runs inside the caller's transaction, so the erases only stick if the caller
            // commits. Ids that are no longer valid or are already erased are skipped instead of
            // opened.
            foreach (ObjectId id in _previewObjects)
            {
                if (id.IsValid && !id.IsErased)
                {
                    var obj = tr.GetObject(id, OpenMode.ForWrite);
                    obj.Erase();
                }
            }
            // A new list replaces it even if nothing was erased, so stale ids are never reused.
            _previewObjects = new ObjectIdCollection();
        }

        private static void EnsureLayerExists(Transaction tr, Database db, string name, short color)
        {
            // Creates the layer with the given ACI colour only when it is missing, so an existing
            // layer keeps its colour; the table is upgraded to write only when a record must be
            // added.
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var record = new LayerTableRecord
                {
                    Name = name,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color)
                };
                lt.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
        }

        private static void EnsureLayerFilterExists(Database db, string filterName, string layerPattern)
        {
            try
            {
                // Only the top level of the filter tree is searched by name, and any error is
                // swallowed, so this step never stops the caller.
                var filters = db.LayerFilters;
                foreach (Autodesk.AutoCAD.LayerManager.LayerFilter filter in filters.Root.NestedFilters)
                {
                    if (filter.Name == filterName)
                    {
                        return;
                    }
                }

                // The expression uses the pattern as a wildcard, so every layer whose name matches
                // RenreBex-* appears under the filter.
                var newFilter = new Autodesk.AutoCAD.LayerManager.LayerFilter
                {
                    Name = filterName,
                    FilterExpression = $"NAME==\"{layerPattern}\""
                };

                filters.Root.NestedFilters.Add(newFilter);
                // The tree is assigned back to the database, which stores the added filter.
                db.LayerFilters = filters;
            }
            catch
            {
            }
        }

        private static void ApplyPreviewProperties(Transaction tr, ObjectIdCollection ids, string layer)
        {
            foreach (ObjectId id in ids)
            {
                // Ids that do not open as an Entity are skipped. Entity colours are not touched,
                // so explicit colours such as the marker's index 6 remain.
                if (tr.GetObject(id, OpenMode.ForWrite) is Entity ent)
                {
                    ent.Layer = layer;
                    ent.Transparency = new Autodesk.AutoCAD.Colors.Transparency(80); // Transparência com alfa 80
                }
            }
        }

        private static ObjectId EnsurePropertySetDefinition(Transaction tr, Database db, string psdName)
        {
            // A blank name falls back to RenreBex_Sinalizacao, so a definition is always looked up
            // or created under some name.
            if (string.IsNullOrWhiteSpace(psdName))
            {
                psdName = "RenreBex_Sinalizacao";
            }

            var psdDictionary = new DictionaryPropertySetDefinitions(db);
            // The numbered names fix the property order and are the keys SetPropertyValue looks
            // up. With these names the first three are Text and the other nine Real, since only
            // they contain Tipo, Material or Cor.
            string[] propertyNames = new string[]
            {
                "01 - Tipo (MBST)",
                "02 - Material",
                "03 - Cor",
                "04 - Estaca Inicial",
                "05 - Coord X Inicial",
                "06 - Coord Y Inicial",
                "07 - Estaca Final",
                "08 - Coord X Final",
                "09 - Coord Y Final",
                "10 - Comprimento (m)",
                "11 - Largura (m)",
                "12 - Area (m2)"
            };

            // An existing definition is reused and only missing names are added. Existing
            // properties keep their type even if it differs, and a failed add is ignored.
            if (psdDictionary.Has(psdName, tr))
            {
                ObjectId existingId = psdDictionary.GetAt(psdName);
                var existing = tr.GetObject(existingId, OpenMode.ForWrite) as PropertySetDefinition;
                if (existing != null)
                {
                    // Completa as propriedades ausentes de uma definição já existente
                    foreach (string propertyName in propertyNames)
                    {
                        bool found = false;
                        // Names are compared exactly, case included, so a differently cased
                        // property is added again.
                        foreach (PropertyDefinition def in existing.Definitions)
                        {
                            if (def.Name == propertyName)
                            {
                                found = true;
                                break;
                            }
                        }

                        if (!found)
                        {
                            var dataType = propertyName.Contains("Tipo") || propertyName.Contains("Material") || propertyName.Contains("Cor")
                                ? Autodesk.Aec.PropertyData.DataType.Text
                                : Autodesk.Aec.PropertyData.DataType.Real;
                            var newDef = new PropertyDefinition { Name = propertyName, DataType = dataType };
                            try
                            {
                                existing.Definitions.Add(newDef);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // The existing id is returned even when it did not open as a
                // PropertySetDefinition.
                return existingId;
            }

            var psd = new PropertySetDefinition();
            foreach (string propertyName in propertyNames)
            {
                var dataType = propertyName.Contains("Tipo") || propertyName.Contains("Material") || propertyName.Contains("Cor")
                    ? Autodesk.Aec.PropertyData.DataType.Text
                    : Autodesk.Aec.PropertyData.DataType.Real;
                var def = new PropertyDefinition { Name = propertyName, DataType = dataType };
                psd.Definitions.Add(def);
            }

            // The new definition is stored in the dictionary and then registered with the
            // transaction, so it is rolled back with everything else if the caller aborts.
            psdDictionary.AddNewRecord(psdName, psd);
            tr.AddNewlyCreatedDBObject(psd, true);
            return psd.ObjectId;
        }

        private static void SetPropertyValue(PropertySet ps, PropertySetDefinition psd, string name, object val)
        {
            // A null value writes nothing; any other value is passed to SetAt boxed as an object.
            if (val == null) return;

            // Nome sem o prefixo numérico (ex.: "01 - Tipo" -> "Tipo")
            string shortName = name.Contains("-") ? name.Substring(name.IndexOf('-') + 1).Trim() : name;

            // The exact name is tried first. Only when no definition has it does the second loop
            // compare the text after the first hyphen, so a definition named "Tipo (MBST)" or "1 -
            // Tipo (MBST)" still receives "01 - Tipo (MBST)". Only the first match is written, and
            // SetAt errors are swallowed.
            foreach (PropertyDefinition def in psd.Definitions)
            {
                if (def.Name == name)
                {
                    try
                    {
                        ps.SetAt(def.Id, val);
                    }
                    catch
                    {
                    }
                    return;
                }
            }

            foreach (PropertyDefinition def in psd.Definitions)
            {
                // A name without a hyphen is compared whole.
                string defShortName = def.Name.Contains("-") ? def.Name.Substring(def.Name.IndexOf('-') + 1).Trim() : def.Name;
                if (defShortName == shortName)
                {
                    try
                    {
                        ps.SetAt(def.Id, val);
                    }
                    catch
                    {
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Retorna a lista de nomes de Conj. de Propriedades (Property Set Definitions) disponíveis no Banco de Dados atual.
        /// </summary>
        public static List<string> GetAllPropertySetDefinitions()
        {
            // Reads the definition names straight from the AEC_PROPERTY_SET_DEFS entry of the
            // named objects dictionary. No document, no such entry, or any error gives an empty or
            // partial list.
            var list = new List<string>();
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return list;

                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var namedObjDict = (DBDictionary)tr.GetObject(doc.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (namedObjDict.Contains("AEC_PROPERTY_SET_DEFS"))
                    {
                        var propSetDictId = namedObjDict.GetAt("AEC_PROPERTY_SET_DEFS");
                        var propSetDict = tr.GetObject(propSetDictId, OpenMode.ForRead) as DBDictionary;
                        if (propSetDict != null)
                        {
                            foreach (DBDictionaryEntry entry in propSetDict)
                            {
                                list.Add(entry.Key);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Retorna a lista de camadas (Layers) existentes no banco de dados atual.
        /// </summary>
        public static List<string> GetAllLayers()
        {
            // Returns every layer name in the table, including the preview and RenreBex layers
            // once created. Errors are swallowed and return what was read so far.
            var layers = new List<string>();
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return layers;

                using (var tr = doc.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId layerId in lt)
                    {
                        var layerRecord = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                        layers.Add(layerRecord.Name);
                    }
                }
            }
            catch { }
            return layers;
        }

        /// <summary>
        /// Solicita um ponto específico na prancheta.
        /// </summary>
        public static Point3d? PromptForPoint(string promptMessage)
        {
            // Unlike the other prompts, this neither moves focus to the drawing nor catches
            // exceptions; it returns null on no document or any status other than OK.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;

            var opts = new PromptPointOptions(promptMessage);
            var res = doc.Editor.GetPoint(opts);
            if (res.Status == PromptStatus.OK)
            {
                return res.Value;
            }
            return null;
        }

        /// <summary>
        /// PolyInfo is a class rather than a struct, so setting polys[i].ZOffset in the nesting
        /// pass changes the item stored in the list.
        /// </summary>
        private class PolyInfo
        {
            public ObjectId Id { get; set; }
            public double Area { get; set; }
            /// <summary>
            /// Pts holds the vertices in polyline order, used as the container outline in
            /// IsPointInPolygon.
            /// </summary>
            public List<Point2d> Pts { get; set; }
            public Point2d Centroid { get; set; }
            /// <summary>
            /// ZOffset is the height added above the draped surface for every vertex of this
            /// polygon's mesh: 0 for outermost polygons and 0.01 more per nesting level.
            /// </summary>
            public double ZOffset { get; set; }
        }

        private static bool IsPointInPolygon(Point2d pt, List<Point2d> poly)
        {
            // Uses even-odd ray casting toward +X: each edge crossing the horizontal line through
            // pt to its right flips inside. The division is reached only when the edge's two Y
            // values lie on opposite sides of pt.Y, so its denominator is never zero. Example:
            // (1,1) in the square (0,0)-(2,2) crosses one edge and returns true.
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].Y > pt.Y) != (poly[j].Y > pt.Y) &&
                    (pt.X < (poly[j].X - poly[i].X) * (pt.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X))
                {
                    inside = !inside;
                }
            }
            return inside;
        }
    }
}
