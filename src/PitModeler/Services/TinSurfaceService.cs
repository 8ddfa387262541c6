/*
 * Watches the Civil TIN surfaces of the drawing that is active when the service is built, and
 * computes area and volume tables for one of them. The constructor hooks the database's append,
 * modify and erase events. Each of those events that involves a TinSurface is forwarded to
 * subscribers through SurfacesChanged. GetAllTinSurfaces lists the surfaces as SurfaceModel items.
 * GetAreasByElevations turns a chosen surface id into ElevationArea rows by way of Calculate.
 * Cleanup removes the database handlers; until it runs, the database keeps a reference to this
 * instance and keeps calling it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using PitModeler.Helpers;
using PitModeler.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PitModeler.Services
{
    public class TinSurfaceService
    {
        /// <summary>
        /// Captured once at construction. It stays null when no Civil document was active, and then
        /// GetAllTinSurfaces returns an empty list.
        /// </summary>
        private readonly CivilDocument _civilDoc;
        /// <summary>
        /// Stays null when the constructor returned early. In that case no events are hooked and
        /// Cleanup does nothing.
        /// </summary>
        private readonly Database _db;

        /// <summary>
        /// The field initializer runs before the constructor body, so this editor comes from
        /// whichever document is active at creation time.
        /// </summary>
        private readonly Editor _ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;

        /// <summary>
        /// Takes no arguments and is raised once for each qualifying database event, so subscribers
        /// must fetch the current state themselves.
        /// </summary>
        public event Action SurfacesChanged;

        public TinSurfaceService()
        {
            _civilDoc = CivilApplication.ActiveDocument;
            // Without both documents there is no database to watch, so the instance is left
            // unsubscribed and its list method returns nothing.
            if(_civilDoc == null || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                return;
            }
            _db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            // Appends and modifications share one handler; erasures use their own because they
            // come with ObjectErasedEventArgs.
            _db.ObjectAppended += OnDatabaseChanged;
            _db.ObjectModified += OnDatabaseChanged;
            _db.ObjectErased += OnObjectErased;
        }

        private void OnDatabaseChanged(object sender, ObjectEventArgs e)
        {
            // Verifica se o objeto alterado é uma superfície
            if (e.DBObject is TinSurface)
            {
                RaiseSurfacesChanged();
                _ed.WriteMessage($"\n[Debug] TinSurface change detected.");
            }
        }

        private void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            // Verifica se a superfície foi apagada
            if (e.DBObject is TinSurface)
            {
                RaiseSurfacesChanged();
                _ed.WriteMessage($"\n[Debug] TinSurface erased detected.");
            }
        }

        private void RaiseSurfacesChanged()
        {
            // With no subscribers the null-conditional call does nothing.
            SurfacesChanged?.Invoke();
        }

        public void Cleanup()
        {
            if (_db != null)
            {
                // These must be the same method groups that were added, or the handlers stay
                // attached.
                _db.ObjectAppended -= OnDatabaseChanged;
                _db.ObjectModified -= OnDatabaseChanged;
                _db.ObjectErased -= OnObjectErased;
            }
        }

        public List<SurfaceModel> GetAllTinSurfaces()
        {
            var surfaces = new List<SurfaceModel>();
            // Checks the active document again because it can be closed after construction.
            if(_civilDoc == null || _db == null || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                return surfaces;
            }

            // Reads the document that was active at construction, the one behind _db.
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                // GetSurfaceIds returns every surface kind; the as TinSurface cast below drops the
                // ones that are not TIN surfaces.
                ObjectIdCollection surfaceIds = _civilDoc.GetSurfaceIds();

                foreach (ObjectId id in surfaceIds)
                {
                    if (id.IsErased || !id.IsValid) continue;  // skip erased or invalid objects
                    var surface = tr.GetObject(id, OpenMode.ForRead) as TinSurface;
                    if (surface != null)
                    {
                        var surfaceModel = new SurfaceModel
                        {
                            Id = id,
                            Name = surface.Name
                        };
                        surfaces.Add(surfaceModel);
                    }
                }
            }

            // Items keep the order in which GetSurfaceIds returned them; an empty list means there
            // are no TIN surfaces or no document.
            return surfaces;
        }


        /// <summary>
        /// Unlike the list method, this one uses whichever document is active now, and it holds a
        /// document lock for the whole transaction. It returns an empty collection on a null id, on
        /// no document, or when the interval check fails.
        /// </summary>
        public ObservableCollection<ElevationArea> GetAreasByElevations(ObjectId surfaceId, double deltaElevation)
        {
            var areasAndElevations = new ObservableCollection<ElevationArea>();
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || surfaceId.IsNull)
                return areasAndElevations;

            using (doc.LockDocument())
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                var surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                // Null when the id does not open as a TinSurface. A comparison with a null
                // nullable double is false, so the check below also rejects that case.
                double? highestPoint = surface?.GetGeneralProperties().MaximumElevation;
                // The interval must be positive and below the surface's highest point. For
                // example, with a maximum of 120, a delta of 5 passes, while 0 or 150 yields no
                // rows.
                if (surface != null && deltaElevation > 0 && deltaElevation < highestPoint)
                {
                    // The result is read as pairs whose Key is an elevation and whose Value is the
                    // area at that elevation.
                    var result = Calculate.AreasAtInterval(surface, deltaElevation);
                    // Volumes start at zero here; VolumeByArea receives these rows and returns the
                    // rows that are copied out.
                    var convertedList = result.Select(r => new ElevationArea
                    {
                        Elevation = r.Key,
                        Area = r.Value,
                        VolumeIncremental = 0,
                        Volume = 0
                    }).ToList();

                    // Each returned row is copied into a fresh ElevationArea, so the collection
                    // does not hold the objects that Calculate returned.
                    foreach (var area in Calculate.VolumeByArea(convertedList))
                    {
                        areasAndElevations.Add(new ElevationArea
                        {
                            Elevation = area.Elevation,
                            Area = area.Area,
                            VolumeIncremental = area.VolumeIncremental,
                            Volume = area.Volume
                        });
                    }
                }
                // Commit runs even when no rows were produced, since the transaction only read
                // objects.
                tr.Commit();
            }
            return areasAndElevations;
        }



    }
}
