/*
 * Walks the Civil 3D hierarchy: first the alignments, then the sample line groups of one
 * alignment, then the section views under every sample line of one group, each returned as
 * name-and-id models. It can also zoom the editor to a chosen section view. The database and
 * editor are taken once from the active document at construction, so an instance stays bound to
 * that document. Each method opens its own transaction, and any failure is logged and swallowed,
 * so callers get an empty or partial list rather than an exception.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SectionViewer.Models;

namespace RenreBex.Tools.SectionViewer.Services
{
    public class SectionCivilService
    {
        private readonly Database _db;
        private readonly Editor _ed;

        public SectionCivilService()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            _db = doc.Database;
            _ed = doc.Editor;
        }

        public List<CivilItemModel> GetAlignments()
        {
            Logger.Info("Buscando Alinhamentos no documento ativo.");
            var list = new List<CivilItemModel>();

            try
            {
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    ObjectIdCollection alignIds = CivilApplication.ActiveDocument.GetAlignmentIds();
                    foreach (ObjectId id in alignIds)
                    {
                        // The as-cast skips any id that opens to something other than an Alignment
                        // instead of throwing.
                        var align = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (align != null)
                        {
                            list.Add(new CivilItemModel(align.Name, align.ObjectId));
                        }
                    }
                    // Committing a read-only transaction changes nothing in the drawing; it just
                    // ends the transaction.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // Items added before the failure are kept, so the caller may get a partial list
                // and no error.
                Logger.Error("Falha ao buscar Alinhamentos.", ex);
            }

            return list;
        }

        public List<CivilItemModel> GetSampleLineGroups(ObjectId alignmentId)
        {
            Logger.Info($"Buscando Sample Line Groups para o alinhamento: {alignmentId}");
            var list = new List<CivilItemModel>();

            // A null id returns an empty list without opening a transaction.
            if (alignmentId.IsNull) return list;

            try
            {
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    // If the id opens to something other than an Alignment, the list stays empty
                    // and the transaction still commits.
                    if (align != null)
                    {
                        ObjectIdCollection slgIds = align.GetSampleLineGroupIds();
                        foreach (ObjectId id in slgIds)
                        {
                            var slg = tr.GetObject(id, OpenMode.ForRead) as SampleLineGroup;
                            if (slg != null)
                            {
                                list.Add(new CivilItemModel(slg.Name, slg.ObjectId));
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Falha ao buscar Sample Line Groups.", ex);
            }

            return list;
        }

        public List<CivilItemModel> GetSectionViews(ObjectId slgId)
        {
            Logger.Info($"Buscando Section Views para o Sample Line Group: {slgId}");
            var list = new List<CivilItemModel>();

            if (slgId.IsNull) return list;

            try
            {
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    var slg = tr.GetObject(slgId, OpenMode.ForRead) as SampleLineGroup;
                    if (slg != null)
                    {
                        // Views are flattened across all sample lines, in sample-line order and
                        // then view order. For example, a group with 3 sample lines of 2 views
                        // each yields 6 items, with nothing recording which line each came from.
                        ObjectIdCollection slIds = slg.GetSampleLineIds();
                        foreach (ObjectId slId in slIds)
                        {
                            var sl = tr.GetObject(slId, OpenMode.ForRead) as SampleLine;
                            if (sl != null)
                            {
                                ObjectIdCollection svIds = sl.GetSectionViewIds();
                                foreach (ObjectId svId in svIds)
                                {
                                    var sv = tr.GetObject(svId, OpenMode.ForRead) as SectionView;
                                    if (sv != null)
                                    {
                                        list.Add(new CivilItemModel(sv.Name, sv.ObjectId));
                                    }
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("Falha ao buscar Section Views.", ex);
            }

            return list;
        }

        public void ZoomToSectionView(ObjectId sectionViewId)
        {
            if (sectionViewId.IsNull) return;

            try
            {
                using (var tr = _db.TransactionManager.StartTransaction())
                {
                    // The extents are read and the zoom is applied while this transaction is still
                    // open.
                    var sv = tr.GetObject(sectionViewId, OpenMode.ForRead) as SectionView;

                    if (sv != null)
                    {
                        // Pega a bounding box (geometria) da Vista
                        Extents3d extents = sv.GeometricExtents;

                        // Chama o Zoom
                        ZoomToExtents(extents);

                        Logger.Info($"Zoom executado para a Section View: {sv.Name}");
                    }

                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and not rethrown, so the caller gets no signal that the zoom
                // failed.
                Logger.Error("Falha ao executar o Zoom na Section View.", ex);
            }
        }

        /// <summary>
        /// Grows the box by 10 drawing units on each side in X and Y, then applies a view centred
        /// on it with the padded width and height.
        /// </summary>
        private void ZoomToExtents(Extents3d extents)
        {
            // Adiciona 10 unidades de margem para não ficar colado na borda da tela
            extents.AddExtents(new Extents3d(
                new Point3d(extents.MinPoint.X - 10, extents.MinPoint.Y - 10, 0),
                new Point3d(extents.MaxPoint.X + 10, extents.MaxPoint.Y + 10, 0)));

            // Z is dropped here; the view is set only from the XY corners of the padded box.
            Point2d minPoint = new Point2d(extents.MinPoint.X, extents.MinPoint.Y);
            Point2d maxPoint = new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y);

            // Criação da ViewTable manual para Zoom Extents
            var view = new ViewTableRecord();
            // For extents (0,0) to (100,50), padding gives (-10,-10) to (110,60). The centre is
            // then (50,25), the height 70 and the width 120.
            view.CenterPoint = minPoint + ((maxPoint - minPoint) / 2.0);
            view.Height = maxPoint.Y - minPoint.Y;
            view.Width = maxPoint.X - minPoint.X;

            // The view record exists only in memory and is applied directly; it is never added to
            // the drawing's view table.
            _ed.SetCurrentView(view);
        }
    }
}
