/*
 * Gives each selected Civil 3D COGO point a layer, a point style and a label style whose names
 * come from its raw description, and registers a matching description key. Format takes a document
 * lock and opens one transaction. For each point it calls GetOrCreateLayer, GetOrCreatePointStyle,
 * GetOrCreateLabelStyle and ManageDescriptionKey in that order, and the ids from the first three
 * feed both the key and the point. Each helper writes its own AutoCAD errors to the command line
 * and returns ObjectId.Null, or layer 0 for the layer. A failing piece therefore does not stop the
 * others, and everything is saved by the single Commit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using System;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;

namespace FenlaTix.Tools.FormatCogoPoints
{
    public class FormatCogoPoints
    {
        public static void Format()
        {
            var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (activeDoc == null) return;

            var ed = activeDoc.Editor;
            var db = activeDoc.Database;

            try
            {
                CivilDocument civilDoc = CivilApplication.ActiveDocument;
                // Without an active Civil document there are no style collections to write to, so
                // the command stops quietly.
                if (civilDoc == null) return;

                PromptSelectionOptions pso = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelecione os Cogo Points para formatar: ",
                    RejectObjectsOnLockedLayers = true
                };

                // DXF code 0 is the entity type, so only COGO point entities can be selected;
                // points on locked layers are rejected by the options above.
                SelectionFilter filter = new SelectionFilter(new[] { new TypedValue(0, "AECC_COGO_POINT") });
                PromptSelectionResult psr = ed.GetSelection(pso, filter);

                if (psr.Status != PromptStatus.OK) return;

                // The lock is needed because the command changes the layer table, styles and key
                // sets, not just the selected points.
                using (var docLock = activeDoc.LockDocument())
                {
                    using (var tr = activeDoc.TransactionManager.StartTransaction())
                    {
                        int count = 0;

                        foreach (SelectedObject selObj in psr.Value)
                        {
                            // A Runtime.Exception thrown here falls outside the per-point try and
                            // reaches the outer catch, which leaves the transaction uncommitted
                            // and discards every point already processed.
                            CogoPoint point = tr.GetObject(selObj.ObjectId, OpenMode.ForWrite) as CogoPoint;
                            if (point == null) continue;

                            string description = point.RawDescription;
                            // Points with a blank description share one fallback name, so they all
                            // get the same layer, styles and key.
                            if (string.IsNullOrWhiteSpace(description)) description = "PONTO_SEM_DESC";

                            // Characters not allowed in layer names are replaced with '_' (for
                            // example "POSTE/LUZ" becomes "POSTE_LUZ"). The same cleaned name also
                            // builds the style names below.
                            string safeLayerName = Regex.Replace(description.Trim(), @"[<>/\\\"";:\?\*\|,='`]", "_");
                            // The name is capped at 255 characters to fit the layer-name length
                            // limit.
                            if (safeLayerName.Length > 255) safeLayerName = safeLayerName.Substring(0, 255);

                            try
                            {
                                // 1. Executa a criação
                                ObjectId layerId = GetOrCreateLayer(safeLayerName, db, tr, ed);
                                ObjectId styleId = GetOrCreatePointStyle(description, safeLayerName, civilDoc, tr, ed);
                                ObjectId labelStyleId = GetOrCreateLabelStyle(description, safeLayerName, civilDoc, tr, ed);

                                // The key is built from the original description, not the cleaned
                                // layer name, so its pattern can contain characters that were
                                // stripped from the layer.
                                ManageDescriptionKey(description, layerId, styleId, labelStyleId, db, tr, ed);

                                // Each id is applied only when its helper did not return Null. A
                                // layer error still moves the point to layer 0, because that
                                // fallback is not Null.
                                if (layerId != ObjectId.Null) point.LayerId = layerId;
                                if (styleId != ObjectId.Null) point.StyleId = styleId;
                                if (labelStyleId != ObjectId.Null) point.LabelStyleId = labelStyleId;

                                // This counts points whose steps ran without an uncaught error; a
                                // style that failed and was reported inside a helper still counts.
                                count++;
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception exP)
                            {
                                ed.WriteMessage($"\n[Erro ao formatar ponto {description}]: {exP.Message}");
                            }
                        }

                        tr.Commit();
                        ed.WriteMessage($"\n--- SUCESSO: {count} Cogo Points organizados e formatados! ---");
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime exceptions are reported here; in that case nothing is
                // committed.
                ed.WriteMessage($"\n[ERRO FATAL]: {ex.Message} \n {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Returns the id of the layer with this name, creating it if needed, and sets its color
        /// each time it runs. On an AutoCAD error it returns layer 0.
        /// </summary>
        private static ObjectId GetOrCreateLayer(string safeLayerName, Database db, Transaction tr, Editor ed)
        {
            try
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                // 1. Cores vibrantes
                int[] coresPermitidas = { 1, 2, 3, 4, 5, 6, 10, 30, 40, 50, 90, 130, 150, 170, 200, 210 };
                // The color is chosen from the string hash of the name. For example, a hash of -37
                // gives 37 % 16 = 5, which selects index 5, value 6. Within one run a given name
                // always gets the same entry, and an existing layer is recolored to that choice.
                int indiceCor = System.Math.Abs(safeLayerName.GetHashCode()) % coresPermitidas.Length;
                int corEscolhida = coresPermitidas[indiceCor];
                Color corDaCamada = Color.FromColorIndex(ColorMethod.ByAci, (short)corEscolhida);

                if (lt.Has(safeLayerName))
                {
                    ObjectId layerId = lt[safeLayerName];
                    LayerTableRecord existingLayer = tr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;

                    if (existingLayer != null)
                    {
                        // 2. camadas permanecem visíveis e coloridas, 
                        existingLayer.Color = corDaCamada;
                    }
                    return layerId;
                }
                else
                {
                    // The table is opened for read first and upgraded only when a new layer
                    // actually has to be added.
                    lt.UpgradeOpen();
                    LayerTableRecord newLayer = new LayerTableRecord
                    {
                        Name = safeLayerName,
                        Color = corDaCamada
                    };
                    ObjectId layerId = lt.Add(newLayer);
                    tr.AddNewlyCreatedDBObject(newLayer, true);
                    return layerId;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exLayer)
            {
                ed.WriteMessage($"\n[Erro no Layer {safeLayerName}]: {exLayer.Message}");
                return db.LayerZero;
            }
        }

        /// <summary>
        /// Finds or creates the point style "ESTILO_" + layer name and reapplies its marker and
        /// display settings on every call, even when the style already existed. On an AutoCAD error
        /// it returns Null.
        /// </summary>
        private static ObjectId GetOrCreatePointStyle(string description, string targetLayerName, CivilDocument civilDoc, Transaction tr, Editor ed)
        {
            try
            {
                string styleName = "ESTILO_" + targetLayerName;
                PointStyleCollection psc = civilDoc.Styles.PointStyles;
                ObjectId styleId = ObjectId.Null;

                if (psc.Contains(styleName))
                {
                    styleId = psc[styleName];
                }
                else
                {
                    styleId = psc.Add(styleName);
                }

                Autodesk.Civil.DatabaseServices.Styles.PointStyle newPointStyle = tr.GetObject(styleId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.PointStyle;
                if (newPointStyle != null)
                {
                    // FORÇA O SIMBOLO ESCONDIDO
                    newPointStyle.MarkerSize = 0.005;

                    try
                    {
                        // FORÇA O TIPO DE SIMBOLO EM "MARCADOR CUSTOMIZADO"
                        newPointStyle.MarkerType = Autodesk.Civil.DatabaseServices.Styles.PointMarkerDisplayType.UseCustomMarker;
                        // MARCADOR CUSTOMIZADO "PONTO"
                        newPointStyle.CustomMarkerStyle = Autodesk.Civil.DatabaseServices.Styles.CustomMarkerType.CustomMarkerDot;

                        // SOBREPOSIÇÃO DO MARCADOR CUSTOMIZADO "QUADRADO"
                        newPointStyle.CustomMarkerSuperimposeStyle = Autodesk.Civil.DatabaseServices.Styles.CustomMarkerSuperimposeType.Square;
                    }
                    catch { }

                    try
                    {
                        // The plan view and model view display settings each bind the marker and
                        // the label component to the target layer with ByLayer color. The layer's
                        // color chosen in GetOrCreateLayer then decides how the point looks.
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle dps = newPointStyle.GetDisplayStylePlan(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Marker);
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle dpsNum = newPointStyle.GetDisplayStylePlan(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Label);

                        if (dps != null)
                        {
                            dps.Layer = targetLayerName;
                            dps.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); // ByLayer
                            dps.Visible = true;

                            dpsNum.Layer = targetLayerName;
                            dpsNum.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                            dpsNum.Visible = true;
                        }

                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle dsm = newPointStyle.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Marker);
                        Autodesk.Civil.DatabaseServices.Styles.DisplayStyle dsmNum = newPointStyle.GetDisplayStyleModel(Autodesk.Civil.DatabaseServices.Styles.PointDisplayStyleType.Label);

                        if (dsm != null)
                        {
                            dsm.Layer = targetLayerName;
                            dsm.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); // ByLayer
                            dsm.Visible = true;

                            dsmNum.Layer = targetLayerName;
                            dsmNum.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
                            dsmNum.Visible = true;
                        }
                    }
                    catch { }
                }
                return styleId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exStyle)
            {
                ed.WriteMessage($"\n[Erro no Estilo {description}]: {exStyle.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Finds or creates the point label style "RÓTULO_" + layer name and returns its id, or
        /// Null on an AutoCAD error.
        /// </summary>
        private static ObjectId GetOrCreateLabelStyle(string description, string targetLayerName, CivilDocument civilDoc, Transaction tr, Editor ed)
        {
            try
            {
                string labelName = "RÓTULO_" + targetLayerName;
                LabelStyleCollection lsc = civilDoc.Styles.LabelStyles.PointLabelStyles.LabelStyles;
                ObjectId labelStyleId = ObjectId.Null;

                if (lsc.Contains(labelName))
                {
                    // An existing label style is returned as it is; its layer and text settings
                    // are only set when the style is first created.
                    return lsc[labelName];
                }
                else
                {
                    labelStyleId = lsc.Add(labelName);
                    Autodesk.Civil.DatabaseServices.Styles.LabelStyle newLabelStyle = tr.GetObject(labelStyleId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.LabelStyle;

                    // The label itself is drawn on the point's target layer.
                    newLabelStyle.Properties.Label.Layer.Value = targetLayerName;

                    if (newLabelStyle != null)
                    {
                        // Each text component gets ByLayer color. Components with NUMBER or
                        // ELEVATION in their upper-cased name are hidden, components with
                        // DESCRIPTION show the raw description, and any other component keeps its
                        // visibility.
                        ObjectIdCollection ids = newLabelStyle.GetComponents(Autodesk.Civil.DatabaseServices.Styles.LabelStyleComponentType.Text);

                        foreach (ObjectId id in ids)
                        {
                            Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent comp = tr.GetObject(id, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Styles.LabelStyleTextComponent;

                            if (comp != null)
                            {
                                comp.Text.Color.Value = Color.FromColorIndex(ColorMethod.ByLayer, 256); // ByLayer

                                string txtName = comp.Name.ToUpper();
                                if (txtName.Contains("NUMBER") || txtName.Contains("ELEVATION"))
                                {
                                    comp.General.Visible.Value = false;
                                }
                                else if (txtName.Contains("DESCRIPTION"))
                                {
                                    comp.General.Visible.Value = true;
                                    comp.Text.Contents.Value = @"<[Raw Description(CP)]>";
                                }
                            }
                        }
                    }
                }
                return labelStyleId;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exLabel)
            {
                ed.WriteMessage($"\n[Erro no Label Style {description}]: {exLabel.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Adds or updates the key "&lt;description&gt;*" in the "FenlaTix_Keys" set, so points
        /// added later with that description prefix get the same layer and styles.
        /// </summary>
        private static void ManageDescriptionKey(string description, ObjectId layerId, ObjectId styleId, ObjectId labelStyleId, Database db, Transaction tr, Editor ed)
        {
            try
            {
                // Ajuste de API .NET para Civil 3D 2025
                PointDescriptionKeySetCollection keySets = PointDescriptionKeySetCollection.GetPointDescriptionKeySets(db);

                string keySetName = "FenlaTix_Keys";
                ObjectId pdks_ID = ObjectId.Null;
                // Any error from the lookup leaves the id Null, which makes the next line add the
                // set instead.
                try { if (keySets.Contains(keySetName)) pdks_ID = keySets[keySetName]; } catch { }

                if (pdks_ID == ObjectId.Null) pdks_ID = keySets.Add(keySetName);

                PointDescriptionKeySet pdks = tr.GetObject(pdks_ID, OpenMode.ForWrite) as PointDescriptionKeySet;


                // The trailing '*' makes the key match every description that starts with this
                // text. For example, "POSTE" becomes "POSTE*", which also matches "POSTE 12".
                string keyPattern = description.Trim() + "*";
                ObjectId pdk_ID = ObjectId.Null;
                // The indexer throws when the key is missing, so the error is swallowed and the
                // key is added next.
                try { pdk_ID = pdks[keyPattern]; } catch { }

                if (pdk_ID == ObjectId.Null) pdk_ID = pdks.Add(keyPattern);

                PointDescriptionKey pdk = tr.GetObject(pdk_ID, OpenMode.ForWrite) as PointDescriptionKey;

                // The key's style, layer and label-style overrides are set only for ids that were
                // actually produced, so earlier failures leave any previous values in place.
                if (styleId != ObjectId.Null)
                {
                    pdk.StyleId = styleId;
                    pdk.ApplyStyleId = true;
                }

                // Layer 0 is the error fallback from GetOrCreateLayer, so it is never written into
                // the key.
                if (layerId != ObjectId.Null && layerId != db.LayerZero)
                {
                    pdk.LayerId = layerId;
                }

                if (labelStyleId != ObjectId.Null)
                {
                    pdk.LabelStyleId = labelStyleId;
                    pdk.ApplyLabelStyleId = true;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exKey)
            {
                ed.WriteMessage($"\n[Erro na Desc Key {description}]: {exKey.Message}");
            }
        }
    }
}
