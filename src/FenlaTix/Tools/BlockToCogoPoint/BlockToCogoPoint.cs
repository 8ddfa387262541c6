/*
 * Converts selected block references in the active drawing into Civil 3D COGO points, one per
 * block, placed at the block's insertion point. Each point's description comes from the block's
 * DESC attribute, falling back to the block name and then to a fixed placeholder. A sanitized form
 * of that description names a layer, a point style and a point label style, each found or created.
 * A description key in a shared key set is then pointed at them. Convert opens the document lock
 * and the single transaction and commits it; the helper methods only work inside that transaction
 * and report their own failures to the editor instead of throwing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

namespace FenlaTix.Tools.BlockToCogoPoint
{
    public class BlockToCogoPoint
    {
        #region Functions/Methods

        /// <summary>
        /// Entry point: prompts for blocks, then for each block builds the description, runs the
        /// helpers in order, creates the COGO point and assigns the returned ids. Without an active
        /// document or Civil document it returns silently.
        /// </summary>
        public static void Convert()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;
            Database db = doc.Database;

            try
            {
                CivilDocument civilDoc = CivilApplication.ActiveDocument;
                if (civilDoc == null) return;

                Autodesk.AutoCAD.EditorInput.PromptSelectionOptions pso = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions();
                pso.MessageForAdding = "\nSelecione os Blocos: ";
                pso.RejectObjectsOnLockedLayers = true;

                // The DXF start filter "INSERT" limits the selection to block references, so other
                // picked entities never reach the loop.
                Autodesk.AutoCAD.DatabaseServices.TypedValue[] filterlist = { new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.Start, "INSERT") };
                Autodesk.AutoCAD.EditorInput.SelectionFilter filter = new Autodesk.AutoCAD.EditorInput.SelectionFilter(filterlist);

                Autodesk.AutoCAD.EditorInput.PromptSelectionResult res = ed.GetSelection(pso, filter);
                // A cancelled or failed selection ends the command before anything is locked or
                // opened.
                if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

                // The lock covers every write below, including the layer, style and key-set
                // changes made by the helpers, so that they can change the database.
                using (doc.LockDocument())
                {
                    using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
                    {
                        Autodesk.Civil.DatabaseServices.CogoPointCollection cogoPoints = civilDoc.CogoPoints;
                        int count = 0;

                        foreach (Autodesk.AutoCAD.EditorInput.SelectedObject selObj in res.Value)
                        {
                            // The cast yields null for anything that is not a BlockReference, and
                            // such objects are skipped rather than failing the whole run.
                            BlockReference br = tr.GetObject(selObj.ObjectId, OpenMode.ForRead) as BlockReference;
                            if (br == null) continue;

                            Point3d pos = br.Position;
                            // For a dynamic block the reference's own Name can be an anonymous
                            // block name, so the name of the dynamic definition record is used
                            // instead.
                            string finalDescription = br.IsDynamicBlock
                                ? ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead)).Name
                                : br.Name;

                            if (br.AttributeCollection != null)
                            {
                                // Only the first attribute whose tag is DESC in any letter case is
                                // used; later matches are ignored because of the break.
                                foreach (ObjectId attId in br.AttributeCollection)
                                {
                                    Autodesk.AutoCAD.DatabaseServices.AttributeReference attRef = tr.GetObject(attId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.AttributeReference;
                                    if (attRef != null && attRef.Tag.ToUpper() == "DESC")
                                    {
                                        finalDescription = attRef.TextString;
                                        break;
                                    }
                                }
                            }

                            // Covers a DESC attribute that is present but blank. It also covers an
                            // empty block name, so every point gets a non-empty description and
                            // layer name.
                            if (string.IsNullOrWhiteSpace(finalDescription))
                            {
                                finalDescription = "PONTO_SEM_DESC";
                            }

                            // Characters that layer names cannot contain are replaced by
                            // underscores after trimming, e.g. "POSTE/01" becomes "POSTE_01".
                            // Names longer than 255 characters are then cut to 255. The untrimmed
                            // description is still what the point and the key receive.
                            string safeLayerName = Regex.Replace(finalDescription.Trim(), @"[<>/\\"";:?*|,='`]", "_");
                            if (safeLayerName.Length > 255)
                            {
                                safeLayerName = safeLayerName.Substring(0, 255);
                            }

                            // Each block has its own try, so a runtime error on one block is
                            // logged and the loop moves on; points already made stay in the
                            // transaction and are committed.
                            try
                            {
                                // The layer is resolved first because both style helpers put their
                                // display components on that layer by name. The key is managed
                                // last because it needs all three ids.
                                ObjectId layerId = GetOrCreateLayer(safeLayerName, db, tr, ed);
                                ObjectId styleId = GetOrCreatePointStyle(finalDescription, safeLayerName, civilDoc, tr, ed);
                                ObjectId labelStyleId = GetOrCreateLabelStyle(finalDescription, safeLayerName, civilDoc, tr, ed);

                                ManageDescriptionKey(finalDescription, layerId, styleId, labelStyleId, db, tr, ed);

                                ObjectId cogoId = cogoPoints.Add(pos, true);
                                Autodesk.Civil.DatabaseServices.CogoPoint cp = tr.GetObject(cogoId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.CogoPoint;

                                if (cp != null)
                                {
                                    cp.RawDescription = finalDescription;

                                    // A Null id means that helper failed, so the point keeps
                                    // whatever value it was created with for that property.
                                    if (layerId != ObjectId.Null) cp.LayerId = layerId;
                                    if (styleId != ObjectId.Null) cp.StyleId = styleId;
                                    if (labelStyleId != ObjectId.Null) cp.LabelStyleId = labelStyleId;

                                    count++;
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception exInner)
                            {
                                ed.WriteMessage("\n[Erro ao criar ponto " + finalDescription + "]: " + exInner.Message);
                            }
                        }
                        // One commit after the loop keeps every point, layer, style and key from
                        // this run; count only includes points whose object could be opened and
                        // configured.
                        tr.Commit();
                        ed.WriteMessage($"\n--- SUCESSO: {count} pontos gerados com visual ajustado! ---");
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                ed.WriteMessage("\n[ERRO FATAL]: " + ex.Message + " \n " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the id of the named layer, creating it if absent. An existing layer has its
        /// color overwritten on every call. On a runtime error it returns layer 0, which
        /// ManageDescriptionKey declines to assign to a key.
        /// </summary>
        private static ObjectId GetOrCreateLayer(string safeLayerName, Database db, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                int[] validColors = { 1, 2, 3, 4, 5, 6, 10, 30, 40, 50, 90, 130, 150, 170, 200, 210 };
                // The color is the table entry at |hash| mod 16, so names with the same hash share
                // a color. For example, a hash of -37 gives 37 % 16 = 5, which selects ACI index
                // 10.
                int colorIndex = validColors[Math.Abs(safeLayerName.GetHashCode()) % validColors.Length];
                Color layerColor = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);

                if (lt.Has(safeLayerName))
                {
                    ObjectId id = lt[safeLayerName];
                    LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForWrite) as LayerTableRecord;
                    if (ltr != null) ltr.Color = layerColor;
                    return id;
                }

                // The layer table was opened for read; it must be upgraded before a record can be
                // added.
                lt.UpgradeOpen();
                LayerTableRecord newLtr = new LayerTableRecord { Name = safeLayerName, Color = layerColor };
                ObjectId newLayerId = lt.Add(newLtr);
                // Registering the new record with the transaction makes it part of the commit or
                // abort.
                tr.AddNewlyCreatedDBObject(newLtr, true);
                return newLayerId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exLayer)
            {
                ed.WriteMessage("\n[Erro no Layer " + safeLayerName + "]: " + exLayer.Message);
                return db.LayerZero;
            }
        }

        /// <summary>
        /// Finds or creates the point style named ESTILO_ plus the layer name. New and existing
        /// styles alike are reconfigured on every call: marker size, custom dot marker with square
        /// superimpose, and marker and label display on the target layer. Returns Null on a runtime
        /// error so Convert and the key leave the style unset.
        /// </summary>
        private static ObjectId GetOrCreatePointStyle(string description, string targetLayerName, CivilDocument civilDoc, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                // 1. Pega a coleção e o ID brutamente
                string styleName = $"ESTILO_{targetLayerName}";
                Autodesk.Civil.DatabaseServices.Styles.PointStyleCollection pointStyles = civilDoc.Styles.PointStyles;
                ObjectId styleId = ObjectId.Null;

                if (pointStyles.Contains(styleName))
                {
                    styleId = pointStyles[styleName];
                }
                else
                {
                    styleId = pointStyles.Add(styleName);
                }

                // 2. Aplica as alterações no Estilo SOMENTE se ele for aberto para escrita
                Autodesk.Civil.DatabaseServices.Styles.PointStyle style = tr.GetObject(styleId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.PointStyle;

                if (style != null)
                {
                    // Tamanho e Propriedades Globais
                    style.MarkerSize = 0.005;

                    // Failures setting the marker type are swallowed so the display settings below
                    // are still applied.
                    try
                    {
                        style.MarkerType = Autodesk.Civil.DatabaseServices.Styles.PointMarkerDisplayType.UseCustomMarker;
                        style.CustomMarkerStyle = Autodesk.Civil.DatabaseServices.Styles.CustomMarkerType.CustomMarkerDot;
                        style.CustomMarkerSuperimposeStyle = Autodesk.Civil.DatabaseServices.Styles.CustomMarkerSuperimposeType.Square;
                    }
                    catch { }

                    // 3. Layout DISPLAY STYLES: marcador e rótulo em planta e em modelo
                    try
                    {
                        // Plan and model views are configured alike. The marker and label
                        // components go on the target layer with ByBlock color, so the drawn color
                        // comes from the point object rather than being fixed in the style.
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle markerPlan = style.GetDisplayStylePlan(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Marker);
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle descKeyPlan = style.GetDisplayStylePlan(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Label);

                        if (markerPlan != null)
                        {
                            markerPlan.Layer = targetLayerName;
                            markerPlan.Color = Color.FromColorIndex(ColorMethod.ByBlock, 256);
                            markerPlan.Visible = true;
                            descKeyPlan.Layer = targetLayerName;
                            descKeyPlan.Color = Color.FromColorIndex(ColorMethod.ByBlock, 256);
                            descKeyPlan.Visible = true;
                        }

                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle markerModel = style.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Marker);
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle descKeyModel = style.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Label);

                        if (markerModel != null)
                        {
                            markerModel.Layer = targetLayerName;
                            markerModel.Color = Color.FromColorIndex(ColorMethod.ByBlock, 256);
                            markerModel.Visible = true;
                            descKeyModel.Layer = targetLayerName;
                            descKeyModel.Color = Color.FromColorIndex(ColorMethod.ByBlock, 256);
                            descKeyModel.Visible = true;
                        }
                    }
                    catch { }
                }
                return styleId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exStyle)
            {
                ed.WriteMessage("\n[Erro no Estilo " + description + "]: " + exStyle.Message);
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Finds or creates the point label style named RÓTULO_ plus the layer name. An existing
        /// style is returned as it is, without reconfiguration, unlike the point style. Returns
        /// Null on a runtime error.
        /// </summary>
        private static ObjectId GetOrCreateLabelStyle(string description, string targetLayerName, CivilDocument civilDoc, Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                // 1. Pega a coleção e o ID brutamente
                string labelStyleName = $"RÓTULO_{targetLayerName}";
                Autodesk.Civil.DatabaseServices.Styles.LabelStyleCollection labelStyles = civilDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
                ObjectId labelStyleId = ObjectId.Null;

                if (labelStyles.Contains(labelStyleName))
                {
                    return labelStyles[labelStyleName]; // Se já existe, evita o erro e retorna o ID
                }

                labelStyleId = labelStyles.Add(labelStyleName);

                // 2. Aplica as alterações no Label Style SOMENTE se ele for aberto para escrita
                Autodesk.Civil.DatabaseServices.Styles.LabelStyle labelStyle = tr.GetObject(labelStyleId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;

                // A newly created style has its label placed on the target layer before its text
                // components are edited.
                labelStyle.Properties.Label.Layer.Value = targetLayerName;

                if (labelStyle != null)
                {
                    // Levamos apenas os componentes de texto (Number, Description, Elevation)
                    ObjectIdCollection components = labelStyle.GetComponents(Autodesk.Civil.DatabaseServices.Styles.LabelStyleComponentType.Text);

                    // Text components are matched by substring of the upper-cased component name.
                    // Names containing NUMBER or ELEVATION are hidden. Names containing
                    // DESCRIPTION are shown and show only the point's raw description field. Any
                    // other text component keeps its defaults apart from the ByBlock color.
                    foreach (ObjectId compId in components)
                    {
                        Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent textComp = tr.GetObject(compId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent;

                        if (textComp != null)
                        {
                            // 1. Cor Dinâmica: O Valor tem que ser ByBlock, 256!
                            textComp.Text.Color.Value = Color.FromColorIndex(ColorMethod.ByBlock, 256);

                            // 2. Visibilidade: Number e Elevation ficam ocultos
                            string name = textComp.Name.ToUpper();

                            if (name.Contains("NUMBER") || name.Contains("ELEVATION"))
                            {
                                textComp.General.Visible.Value = false;
                            }
                            // 3. Manter Description apenas com <[Raw Description(CP)]>
                            else if (name.Contains("DESCRIPTION"))
                            {
                                textComp.General.Visible.Value = true;

                                textComp.Text.Contents.Value = "<[Raw Description(CP)]>";
                            }
                        }
                    }
                }
                return labelStyleId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exLabelStyle)
            {
                ed.WriteMessage($"\n[Erro no Label Style {description}]: {exLabelStyle.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Makes sure the shared key set holds a key for this description and points the key at the
        /// given style, label style and layer. Null ids, and layer 0, are left unassigned on the
        /// key. Errors are written to the editor and not rethrown, so point creation continues.
        /// </summary>
        private static void ManageDescriptionKey(
            string description,
            ObjectId layerId,
            ObjectId styleId,
            ObjectId labelStyleId,
            Database db,
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.EditorInput.Editor ed)
        {
            try
            {
                Autodesk.Civil.DatabaseServices.PointDescriptionKeySetCollection keySetCollection = Autodesk.Civil.DatabaseServices.PointDescriptionKeySetCollection.GetPointDescriptionKeySets(db);

                // Usa o conjunto existente ou cria um novo.
                string setName = "FenlaTix_Keys";
                ObjectId setId = ObjectId.Null;
                // Any exception from the lookup is treated as the set not existing, and a new set
                // is added below.
                try { if (keySetCollection.Contains(setName)) setId = keySetCollection[setName]; } catch { }
                if (setId == ObjectId.Null) setId = keySetCollection.Add(setName);

                Autodesk.Civil.DatabaseServices.PointDescriptionKeySet keySet = tr.GetObject(setId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.PointDescriptionKeySet;

                // Trim() na entrada da key + '*' sempre no final
                string keyName = description.Trim() + "*";
                ObjectId keyId = ObjectId.Null;
                // A failed lookup leaves keyId Null, which triggers the Add on the next line.
                try { keyId = keySet[keyName]; } catch { }

                if (keyId == ObjectId.Null) keyId = keySet.Add(keyName);

                Autodesk.Civil.DatabaseServices.PointDescriptionKey key = tr.GetObject(keyId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.PointDescriptionKey;

                // The Apply flags make the key's style and label style override those of matching
                // points; the layer has no such flag here.
                if (styleId != ObjectId.Null)
                {
                    key.StyleId = styleId;
                    key.ApplyStyleId = true;
                }

                if (layerId != ObjectId.Null && layerId != db.LayerZero)
                {
                    key.LayerId = layerId;
                }

                if (labelStyleId != ObjectId.Null)
                {
                    key.LabelStyleId = labelStyleId;
                    key.ApplyLabelStyleId = true;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exKeySet)
            {
                ed.WriteMessage("\n[Erro na Desc Key " + description + "]: " + exKeySet.Message);
            }
        }

        #endregion
    }
}
