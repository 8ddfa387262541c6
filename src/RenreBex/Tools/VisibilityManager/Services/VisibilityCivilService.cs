/*
 * Builds a two-level tree of Civil 3D objects for visibility control, and switches the Visible
 * flag of those objects and of labels tied to them. BuildModelTree reads the drawing in one
 * transaction, making one category node per object kind and one child per object. Sections are the
 * exception: they are grouped by a trimmed name and each group carries several ObjectIds.
 * SetEntityVisibility and SetMultipleEntitiesVisibility lock the active document, write Visible in
 * their own transaction and pass each changed id to ToggleLabelsByFeatureId, which finds labels by
 * their FeatureId. Failures in BuildModelTree and both setters are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.VisibilityManager.Models;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace RenreBex.Tools.VisibilityManager.Services
{
    public class VisibilityCivilService
    {
        /// <summary>
        /// Database of the document that was active when the service was built. BuildModelTree and
        /// the label scan read model space from it, while the setters look up the active document
        /// again on each call.
        /// </summary>
        private readonly Database _db;

        public VisibilityCivilService()
        {
            _db = Application.DocumentManager.MdiActiveDocument.Database;
        }

        /// <summary>
        /// Percorre o banco de dados do AutoCAD para montar a árvore hierárquica organizada e agrupada por tipo e estilo/corte.
        /// </summary>
        public List<VisibilityNode> BuildModelTree()
        {
            Logger.Info("Construindo árvore de visibilidade agrupada do Civil 3D.");
            // The catch below only logs. On failure the caller therefore receives whatever
            // categories were added before the exception, possibly none.
            List<VisibilityNode> tree = new List<VisibilityNode>();

            try
            {
                using (Transaction tr = _db.TransactionManager.StartTransaction())
                {
                    // Point groups, surfaces, alignments, pipe networks and corridors come from
                    // the Civil document's collections. Sections are found later by scanning model
                    // space.
                    CivilDocument civilDoc = CivilApplication.ActiveDocument;

                    // 1. Point Groups
                    var pointGroupsNode = new VisibilityNode("Point Groups", true);
                    foreach (ObjectId id in civilDoc.PointGroups)
                    {
                        PointGroup pg = tr.GetObject(id, OpenMode.ForRead) as PointGroup;
                        // The group named "_All Points" is left out. Point group nodes are always
                        // marked visible here, not read from the drawing, unlike nodes made by
                        // CreateObjectNode.
                        if (pg != null && pg.Name != "_All Points")
                        {
                            var pgNode = new VisibilityNode(pg.Name, false, id);
                            pgNode.IsVisible = true;
                            pointGroupsNode.Children.Add(pgNode);
                        }
                    }
                    // A category is added only when it has at least one child, so object kinds
                    // absent from the drawing do not appear in the tree.
                    if (pointGroupsNode.Children.Count > 0) tree.Add(pointGroupsNode);

                    // 2. Surfaces
                    var surfacesNode = new VisibilityNode("Surfaces", true);
                    foreach (ObjectId id in civilDoc.GetSurfaceIds())
                    {
                        Surface surf = tr.GetObject(id, OpenMode.ForRead) as Surface;
                        if (surf != null) surfacesNode.Children.Add(CreateObjectNode(surf, id));
                    }
                    if (surfacesNode.Children.Count > 0) tree.Add(surfacesNode);

                    // 3. Alignments
                    var alignmentsNode = new VisibilityNode("Alignments", true);
                    foreach (ObjectId id in civilDoc.GetAlignmentIds())
                    {
                        Alignment align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (align != null) alignmentsNode.Children.Add(CreateObjectNode(align, id));
                    }
                    if (alignmentsNode.Children.Count > 0) tree.Add(alignmentsNode);

                    // 4. Profile Views (coletados a partir dos Alignments)
                    var profileViewsNode = new VisibilityNode("Profile Views", true);
                    // Each alignment is opened again and its profile views are collected. With two
                    // alignments the category holds the views of both, in alignment order.
                    foreach (ObjectId id in civilDoc.GetAlignmentIds())
                    {
                        Alignment align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (align != null)
                        {
                            foreach (ObjectId pvId in align.GetProfileViewIds())
                            {
                                ProfileView pv = tr.GetObject(pvId, OpenMode.ForRead) as ProfileView;
                                if (pv != null) profileViewsNode.Children.Add(CreateObjectNode(pv, pvId));
                            }
                        }
                    }
                    if (profileViewsNode.Children.Count > 0) tree.Add(profileViewsNode);

                    // 5. Sample Line Groups (Sectional Groups)
                    var sampleLineGroupsNode = new VisibilityNode("Sample Line Groups", true);
                    foreach (ObjectId id in civilDoc.GetAlignmentIds())
                    {
                        Alignment align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (align != null)
                        {
                            foreach (ObjectId slgId in align.GetSampleLineGroupIds())
                            {
                                SampleLineGroup slg = tr.GetObject(slgId, OpenMode.ForRead) as SampleLineGroup;
                                if (slg != null) sampleLineGroupsNode.Children.Add(CreateObjectNode(slg, slgId));
                            }
                        }
                    }
                    if (sampleLineGroupsNode.Children.Count > 0) tree.Add(sampleLineGroupsNode);

                    // 6. Section Views (Blocos/Section Views das amostras)
                    var sectionViewsNode = new VisibilityNode("Section Views", true);
                    // Section views are reached through four levels: alignment, sample line group,
                    // sample line, then the views of each sample line.
                    foreach (ObjectId id in civilDoc.GetAlignmentIds())
                    {
                        Alignment align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (align != null)
                        {
                            foreach (ObjectId slgId in align.GetSampleLineGroupIds())
                            {
                                SampleLineGroup slg = tr.GetObject(slgId, OpenMode.ForRead) as SampleLineGroup;
                                if (slg != null)
                                {
                                    foreach (ObjectId slId in slg.GetSampleLineIds())
                                    {
                                        SampleLine sl = tr.GetObject(slId, OpenMode.ForRead) as SampleLine;
                                        if (sl != null)
                                        {
                                            foreach (ObjectId svId in sl.GetSectionViewIds())
                                            {
                                                SectionView sv = tr.GetObject(svId, OpenMode.ForRead) as SectionView;
                                                if (sv != null) sectionViewsNode.Children.Add(CreateObjectNode(sv, svId));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (sectionViewsNode.Children.Count > 0) tree.Add(sectionViewsNode);

                    // 7. Sections e Material Sections, agrupados por nome
                    var sectionsNode = new VisibilityNode("Sections", true);
                    var materialSectionsNode = new VisibilityNode("Material Sections", true);

                    var normalSectionGroups = new Dictionary<string, VisibilityNode>();
                    var materialSectionGroups = new Dictionary<string, VisibilityNode>();

                    // Sections are found by their DXF class name rather than through alignments.
                    // Any class containing SECTION but not VIEW qualifies, and erased ids are
                    // skipped before they are opened.
                    foreach (ObjectId id in ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForRead))) // Iterando o Model Space
                    {
                        if (id.IsErased) continue;
                        string objClass = id.ObjectClass.DxfName.ToUpper();
                        
                        // Section objects do Civil 3D costumam ter class 'AECC_SECTION' mas NÃO 'AECC_SECTION_VIEW'
                        if (objClass.Contains("SECTION") && !objClass.Contains("VIEW"))
                        {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            string className = ent.GetType().Name.ToUpper();
                            // An object counts as material when either the DXF class name or the
                            // .NET type name contains MATERIAL. This decides which of the two
                            // category nodes receives it.
                            bool isMaterial = objClass.Contains("MATERIAL") || className.Contains("MATERIAL");

                            string name = "";
                            if (ent is Autodesk.Civil.DatabaseServices.Section sect)
                            {
                                // SourceName is read by reflection and any exception is swallowed.
                                // A missing or failing property therefore falls through to Name,
                                // and then to StyleName.
                                try { name = sect.GetType().GetProperty("SourceName")?.GetValue(sect)?.ToString(); } catch {}
                                if (string.IsNullOrWhiteSpace(name)) name = sect.Name;
                                if (string.IsNullOrWhiteSpace(name)) name = sect.StyleName;
                            }
                            else
                            {
                                name = ent.GetType().GetProperty("Name")?.GetValue(ent)?.ToString();
                                if (string.IsNullOrWhiteSpace(name)) name = ent.GetType().GetProperty("StyleName")?.GetValue(ent)?.ToString();
                            }

                            if (string.IsNullOrWhiteSpace(name))
                            {
                                // All unnamed objects of one kind land in the same placeholder
                                // group.
                                name = isMaterial ? "Material Desconhecido" : "Seção Desconhecida";
                            }

                            // Remove o sufixo do número da vista (ex: " - 1700+16.463") da string de nome.
                            int lastDash = name.LastIndexOf('-');
                            // For "Terreno-12+5.0" the last dash is at index 7 and "-12+5.0"
                            // contains a plus, so the name becomes "Terreno". A dash at index 0,
                            // or a tail without a plus, leaves the name unchanged.
                            if (lastDash > 0 && name.Substring(lastDash).Contains("+"))
                            {
                                name = name.Substring(0, lastDash).Trim();
                            }

                            // Direciona para a árvore correta
                            var targetDict = isMaterial ? materialSectionGroups : normalSectionGroups;
                            var targetNode = isMaterial ? materialSectionsNode : sectionsNode;

                            // Groups are keyed by the trimmed name with a case-sensitive match, so
                            // every station of one section collapses into a single node whose
                            // ObjectIds collects them all. The group's initial visibility comes
                            // from its first member only.
                            if (!targetDict.ContainsKey(name))
                            {
                                var groupNode = new VisibilityNode(name, false);
                                groupNode.IsVisible = ent.Visible;
                                targetDict[name] = groupNode;
                                targetNode.Children.Add(groupNode);
                            }
                            targetDict[name].ObjectIds.Add(id);
                        }
                    }
                    if (sectionsNode.Children.Count > 0) tree.Add(sectionsNode);
                    if (materialSectionsNode.Children.Count > 0) tree.Add(materialSectionsNode);

                    // 8. Pipe Networks
                    var pipeNetworksNode = new VisibilityNode("Pipe Networks", true);
                    foreach (ObjectId id in civilDoc.GetPipeNetworkIds())
                    {
                        Network pipeNet = tr.GetObject(id, OpenMode.ForRead) as Network;
                        if (pipeNet != null) pipeNetworksNode.Children.Add(CreateObjectNode(pipeNet, id));
                    }
                    if (pipeNetworksNode.Children.Count > 0) tree.Add(pipeNetworksNode);

                    // 9. Corridors
                    var corridorsNode = new VisibilityNode("Corridors", true);
                    foreach (ObjectId id in civilDoc.CorridorCollection)
                    {
                        Corridor corr = tr.GetObject(id, OpenMode.ForRead) as Corridor;
                        if (corr != null) corridorsNode.Children.Add(CreateObjectNode(corr, id));
                    }
                    if (corridorsNode.Children.Count > 0) tree.Add(corridorsNode);

                    // The transaction only reads, so the commit changes nothing in the drawing.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Falha ao construir árvore de visibilidade.", ex);
            }

            return tree;
        }

        /// <summary>
        /// The node's text comes from a public Name property found by reflection. When the type has
        /// no such property or it is blank, the type name plus " (Sem Nome)" is used. IsVisible
        /// mirrors the entity's current Visible flag.
        /// </summary>
        private VisibilityNode CreateObjectNode(Entity ent, ObjectId id)
        {
            string name = ent.GetType().GetProperty("Name")?.GetValue(ent)?.ToString();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = ent.GetType().Name + " (Sem Nome)";
            }

            return new VisibilityNode(name, false, id)
            {
                IsVisible = ent.Visible
            };
        }

        /// <summary>
        /// Altera diretamente a propriedade Visible de uma entidade do AutoCAD de forma segura.
        /// Suportado para grupos de pontos (PointGroup) propagando a visibilidade para os pontos constituintes.
        /// </summary>
        public void SetEntityVisibility(ObjectId id, bool isVisible)
        {
            // A null id, such as the one on a category or section group node built with the
            // default ObjectId, returns at once without opening the document.
            if (id.IsNull) return;

            Document doc = Application.DocumentManager.MdiActiveDocument;

            try
            {
            // Writing needs the document locked. The transaction is disposed before the lock is
            // released because of the nesting order.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A point group is opened for write too, but its own flag is never changed; only
                // its points are.
                DBObject dbObj = tr.GetObject(id, OpenMode.ForWrite);

                // Tratamento especial para Point Groups: altera a visibilidade de todos os pontos do grupo
                if (dbObj is PointGroup pg)
                {
                    CogoPointCollection pts =  CivilApplication.ActiveDocument.CogoPoints;
                    // Point numbers are resolved through the drawing's point collection. A failure
                    // for one number is swallowed, so the remaining points are still processed.
                    uint[] ptNos = pg.GetPointNumbers();

                    foreach (uint ptNo in ptNos)
                    {
                        try
                        {
                            ObjectId ptId = pts.GetPointByPointNumber(ptNo);
                            if (!ptId.IsNull)
                            {
                                Entity ptEnt = tr.GetObject(ptId, OpenMode.ForWrite) as Entity;
                                if (ptEnt != null)
                                {
                                    ptEnt.Visible = isVisible;
                                }
                            }
                        }
                        catch { }
                    }
                }
                else if (dbObj is Entity ent)
                {
                        ent.Visible = isVisible;

                        // Labels are matched by FeatureId against this id. Each call scans the
                        // whole model space once.
                        ToggleLabelsByFeatureId(tr, id, isVisible);

                        // Tratamento especial para Sample Line Group: percorre todas as linhas de sondagem associadas
                        if (ent is SampleLineGroup slg)
                        {
                            // A sample line group also shows or hides each of its sample lines and
                            // their labels, with one more model space scan per sample line.
                            foreach (ObjectId slId in slg.GetSampleLineIds())
                            {
                                Entity slEnt = tr.GetObject(slId, OpenMode.ForWrite) as Entity;
                                if (slEnt != null)
                                {
                                    slEnt.Visible = isVisible;
                                    ToggleLabelsByFeatureId(tr, slId, isVisible);
                                }
                            }
                        }
                }
                tr.Commit();
            }
            // Redraws after the commit so the changed flags show at once. An exception earlier
            // skips the redraw and is only logged.
            doc.Editor.UpdateScreen();
            }
            catch (System.Exception ex)
            {
                Logger.Error("Erro ao alterar visibilidade única", ex);
            }
        }

        /// <summary>
        /// Altera a visibilidade primária e de todos os seus rótulos associados em uma entidade gráfica.
        /// </summary>
        private void ToggleLabelsByFeatureId(Transaction tr, ObjectId featureId, bool isVisible)
        {
            try
            {
                // Every model space entry is visited, but only those whose runtime class name
                // contains "Label", in any case, are opened.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_db), OpenMode.ForRead))
                {
                    if (id.ObjectClass.Name.IndexOf("Label", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Entity lbl = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (lbl != null)
                        {
                            // FeatureId is read by reflection, so any label type with such a
                            // property is handled. Types without it are ignored.
                            var prop = lbl.GetType().GetProperty("FeatureId");
                            if (prop != null)
                            {
                                var fId = prop.GetValue(lbl);
                                if (fId is ObjectId objFId && objFId == featureId)
                                {
                                    // Labels are opened for read and upgraded only on a match, so
                                    // labels of other features are never opened for write.
                                    lbl.UpgradeOpen();
                                    lbl.Visible = isVisible;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

    /// <summary>
        /// Altera a visibilidade de múltiplos IDs em lote (útil para os agrupamentos de metodologia do Civil 3D).
        /// </summary>
        public void SetMultipleEntitiesVisibility(List<ObjectId> ids, bool isVisible)
        {
            // A null or empty list returns without locking the document.
            if (ids == null || ids.Count == 0) return;
            Document doc = Application.DocumentManager.MdiActiveDocument;

            try
            {
                using (doc.LockDocument())
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull) continue;
                        // Objects that are not entities are opened for write but left unchanged.
                        // Point groups get no special handling here, unlike in
                        // SetEntityVisibility.
                        DBObject dbObj = tr.GetObject(id, OpenMode.ForWrite);
                        if (dbObj is Entity ent)
                        {
                            ent.Visible = isVisible;
                            ToggleLabelsByFeatureId(tr, id, isVisible);
                        }
                    }
                    // All ids share one transaction, and the catch sits outside the using block.
                    // An exception on any id therefore aborts the transaction and drops every
                    // change in the batch.
                    tr.Commit();
                }
                doc.Editor.UpdateScreen();
            }
            catch (System.Exception ex)
            {
                Logger.Error("Erro ao alterar visibilidade em lote", ex);
            }
        }
    }
}
