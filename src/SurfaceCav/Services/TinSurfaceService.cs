/*
 * Ties itself to the drawing that is active when it is built. It turns database and
 * document-manager events into two notifications: SurfacesChanged when a TIN surface is added,
 * modified or erased, and DocumentUnavailable when its drawing is deactivated or destroyed. Each
 * query first checks that the service is not disposed and its drawing is still active, then locks
 * the document and opens a transaction. Surface areas go through the contour calculator and then
 * the volume calculator. Dispose removes the same handlers the constructor added.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using SurfaceCav.Calculation;
using SurfaceCav.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SurfaceCav.Services
{
    public sealed class TinSurfaceService : IDisposable
    {
        private readonly Document _document;
        private readonly Database _database;
        /// <summary>
        /// Set once by Dispose. After that, CheckDocument rejects every query.
        /// </summary>
        private bool _disposed;

        public event Action? SurfacesChanged;
        public event Action? DocumentUnavailable;

        public string DrawingName => Path.GetFileName(_document.Name);

        public TinSurfaceService()
        {
            // Throws when no drawing is open, so the service never holds a null document.
            _document = Application.DocumentManager.MdiActiveDocument
                ?? throw new InvalidOperationException("Abra um desenho do Civil 3D.");
            _database = _document.Database;

            // O Civil 3D regenera as TINs durante os cálculos, movimentações ou edições.
            // Portanto, qualquer alteração no desenho pode mudar os valores exibidos.
            _database.ObjectAppended += OnChanged;
            _database.ObjectModified += OnChanged;
            _database.ObjectErased += OnErased;
            // DocumentManager is static, so these subscriptions keep this instance reachable until
            // Dispose removes them.
            Application.DocumentManager.DocumentToBeDeactivated += OnDocumentUnavailable;
            Application.DocumentManager.DocumentToBeDestroyed += OnDocumentUnavailable;
        }

        private void OnChanged(object? sender, ObjectEventArgs e)
        {
            if (e.DBObject is TinSurface) SurfacesChanged?.Invoke();
        }

        private void OnErased(object? sender, ObjectErasedEventArgs e)
        {
            if (e.DBObject is TinSurface) SurfacesChanged?.Invoke();
        }

        private void OnDocumentUnavailable(object? sender, DocumentCollectionEventArgs e)
        {
            // Compares against the captured document, so events about other drawings are ignored.
            if (e.Document == _document) DocumentUnavailable?.Invoke();
        }

        private void CheckDocument()
        {
            // Also fails when the user has switched to another drawing, because the queries work
            // on the captured database.
            if (_disposed || Application.DocumentManager.MdiActiveDocument != _document)
                throw new InvalidOperationException("O desenho da análise não está ativo. Abra novamente o comando CAV.");
        }

        public List<SurfaceModel> GetAllTinSurfaces()
        {
            CheckDocument();
            List<SurfaceModel> tinSurfaces = new();
            // The transaction is disposed without a commit, which is harmless here because it only
            // reads.
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                CivilDocument civilDoc = CivilDocument.GetCivilDocument(_database);
                foreach (ObjectId id in civilDoc.GetSurfaceIds())
                {
                    if (!id.IsValid || id.IsErased) continue;
                    // Surfaces that are not TIN surfaces are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead) is not TinSurface tin) continue;
                    tinSurfaces.Add(new SurfaceModel { Id = id, Name = tin.Name });
                }
            }
            // Sorted with the default string comparer, which follows the current culture.
            return tinSurfaces.OrderBy(s => s.Name).ToList();
        }

        public List<ElevationArea> GetAreasByElevations(ObjectId surfaceId, double deltaElevation)
        {
            CheckDocument();
            // Rejects ids from another drawing, since the lock and transaction apply only to this
            // database.
            if (surfaceId.IsNull || !surfaceId.IsValid || surfaceId.IsErased || surfaceId.Database != _database)
                throw new InvalidOperationException("Selecione uma superfície TIN válida neste desenho.");

            List<ElevationArea> areas = new();
            using (_document.LockDocument())
            using (Transaction tr = _database.TransactionManager.StartTransaction())
            {
                TinSurface tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface
                    ?? throw new InvalidOperationException("O objeto selecionado não é uma superfície TIN.");
                // Example: a surface spanning 100 to 110 accepts a step of 2 but not a step of 10
                // or more.
                SurfaceGeneralProperties properties = tin.GetGeneralProperties();
                // A step that is zero, negative or not below the surface's relief yields an empty
                // list instead of an error.
                if (deltaElevation > 0 && deltaElevation < properties.MaximumElevation - properties.MinimumElevation)
                {
                    // Etapa 1: área em cada cota.
                    areas = CavCalculator.VolumeByArea(
                        CavContourCalculator.AreasAtInterval(tin, deltaElevation, _document)
                            .Select(item => new ElevationArea
                            {
                                Elevation = item.Key,
                                Area = item.Value,
                                VolumeIncremental = 0,
                                Volume = 0
                            }).ToList());
                }

                // AreasAtInterval's transaction runs nested inside this one, so its erasure of the
                // extracted contours is kept only if this outer commit happens.
                tr.Commit();
            }

            // Empty when the step was out of range.
            return areas;
        }

        public void Dispose()
        {
            // A repeated call returns at once, so the handlers are never removed twice.
            if (_disposed) return;
            _disposed = true;
            _database.ObjectAppended -= OnChanged;
            _database.ObjectModified -= OnChanged;
            _database.ObjectErased -= OnErased;
            Application.DocumentManager.DocumentToBeDeactivated -= OnDocumentUnavailable;
            Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentUnavailable;
        }

    }
}
