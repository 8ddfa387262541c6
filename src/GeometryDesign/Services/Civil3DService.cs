/*
 * Links the ramp calculation to the open drawing. It prompts the user for curves and points, draws
 * each computed breakline as a coloured closed 3D polyline in model space, and turns those
 * polylines into a TIN surface. Three fields carry state between calls: the ids of the last drawn
 * lines, the last boundary and the surface name. UpdateRampDrawing replaces the previous lines on
 * every call, so repeated previews do not pile up. GenerateSurface does nothing until
 * UpdateRampDrawing has drawn at least one line, and it reuses the same surface name on later
 * calls. CommitAndReset forgets all three fields but leaves the drawn entities and the surface in
 * place.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using GeometryDesign.Models;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services
{
    public class Civil3DService : ICivil3DService
    {
        /// <summary>
        /// Boundary taken from the last valid geometry; GenerateSurface adds it to the surface as
        /// the outer boundary.
        /// </summary>
        private Point3dCollection _currentBoundary = null;
        /// <summary>
        /// Ids of the polylines drawn by the last UpdateRampDrawing; ClearPreviousRamp erases them,
        /// and GenerateSurface adds them to the surface as breaklines.
        /// </summary>
        private List<ObjectId> _currentRampLines = new List<ObjectId>();
        /// <summary>
        /// Empty until GenerateSurface first names a surface; it is kept so later calls find and
        /// update that same surface instead of creating another.
        /// </summary>
        private string _currentSurfaceName = string.Empty;
        /// <summary>
        /// AutoCAD Color Index values handed out to breaklines in turn; the seventh breakline gets
        /// the first colour again.
        /// </summary>
        private readonly short[] _cadColors = new short[] { 3, 4, 5, 6, 2, 1 };

        /// <summary>
        /// Returns ObjectId.Null when the pick is cancelled or fails, so callers test the result
        /// with IsNull; exactMatch is true, so only entities of exactly these two types are
        /// accepted.
        /// </summary>
        public ObjectId PromptForPolyline(string promptMessage)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Application.MainWindow.Focus();
            var opts = new PromptEntityOptions("\n" + promptMessage);
            opts.SetRejectMessage("\nSelecione uma Polyline, Polyline3d ou FeatureLine.");
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d), true);

            var result = doc.Editor.GetEntity(opts);
            if (result.Status != PromptStatus.OK)
                return ObjectId.Null;

            return result.ObjectId;
        }

        /// <summary>
        /// A cancelled pick returns Point3d.Origin instead of a picked value; AllowNone is false,
        /// so pressing Enter alone does not count as an answer.
        /// </summary>
        public Autodesk.AutoCAD.Geometry.Point3d PromptForVertex(string promptMessage)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Application.MainWindow.Focus();
            var opts = new PromptPointOptions("\n" + promptMessage);
            opts.AllowNone = false;

            var result = doc.Editor.GetPoint(opts);
            if (result.Status != PromptStatus.OK)
                return Autodesk.AutoCAD.Geometry.Point3d.Origin;

            return result.Value;
        }

        /// <summary>
        /// Invalid or null geometry returns at once and leaves the lines from the previous call in
        /// the drawing; otherwise, inside one lock and one transaction, the old lines are erased
        /// and one closed Polyline3d is appended for each non-empty breakline.
        /// </summary>
        public void UpdateRampDrawing(GeometryResult geometry, RampParameters parameters)
        {
            if (geometry == null || !geometry.IsValid)
                return;

            // Stored before drawing, so a later GenerateSurface pairs this boundary with these
            // lines.
            _currentBoundary = geometry.Boundary;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            using (doc.LockDocument())
            {
                using (Transaction acTrans = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)acTrans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var btr = (BlockTableRecord)acTrans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // Erase any old ramp breaklines from AutoCAD database
                    ClearPreviousRamp(acTrans);

                    // Incremented only for breaklines that are drawn, because empty ones continue
                    // before the increment, so skipped entries do not use up a colour.
                    int colorIdx = 0;
                    foreach (var breakline in geometry.RampBreaklines)
                    {
                        if (breakline == null || breakline.Count == 0)
                            continue;

                        using (var pline3d = new Polyline3d())
                        {
                            pline3d.Closed = true; // Mantém a polilinha fechada para visualização de área no CAD
                            pline3d.ColorIndex = _cadColors[colorIdx % _cadColors.Length];

                            // Add polyline to model space prior to adding vertices
                            ObjectId plId = btr.AppendEntity(pline3d);
                            // Registering the entity with the transaction means it is discarded if
                            // the transaction does not commit.
                            acTrans.AddNewlyCreatedDBObject(pline3d, true);

                            foreach (Autodesk.AutoCAD.Geometry.Point3d pt in breakline)
                            {
                                using (var vertex = new PolylineVertex3d(pt))
                                {
                                    pline3d.AppendVertex(vertex);
                                    acTrans.AddNewlyCreatedDBObject(vertex, true);
                                }
                            }

                            // Recorded so the next UpdateRampDrawing can erase this line and
                            // GenerateSurface can use it as a breakline.
                            _currentRampLines.Add(plId);
                        }
                        colorIdx++;
                    }

                    acTrans.Commit();
                }
            }

            doc.Editor.UpdateScreen();
        }

        /// <summary>
        /// Ids that are null, erased or invalid are skipped, and an exception on any single id is
        /// swallowed so the remaining ids are still processed; the list is always emptied at the
        /// end, including ids that could not be erased.
        /// </summary>
        private void ClearPreviousRamp(Transaction tr)
        {
            foreach (var id in _currentRampLines)
            {
                if (!id.IsNull && !id.IsErased && id.IsValid)
                {
                    try
                    {
                        var obj = tr.GetObject(id, OpenMode.ForWrite);
                        obj.Erase();
                    }
                    catch { /* Descarta chamadas órfãs de transactions anteriores */ }
                }
            }
            _currentRampLines.Clear();
        }

        /// <summary>
        /// Returns without a lock or transaction when no lines have been drawn since the last
        /// reset.
        /// </summary>
        public void GenerateSurface()
        {
            if (_currentRampLines.Count == 0)
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var civilDoc = CivilApplication.ActiveDocument;

            using (doc.LockDocument())
            {
                using (Transaction acTrans = db.TransactionManager.StartTransaction())
                {
                    // The name ends with the hour, minute and second, e.g. 140509 at 14:05:09, and
                    // stays in the field for later calls.
                    if (string.IsNullOrEmpty(_currentSurfaceName))
                        _currentSurfaceName = "Rampa_" + System.DateTime.Now.ToString("HHmmss");

                    // Find or create TinSurface
                    ObjectId surfaceId = ObjectId.Null;
                    // Searches by name; a surface with that name that is not a TinSurface is
                    // ignored, which leads to a new TinSurface being created.
                    foreach (ObjectId sid in civilDoc.GetSurfaceIds())
                    {
                        var s = acTrans.GetObject(sid, OpenMode.ForRead) as TinSurface;
                        if (s != null && s.Name == _currentSurfaceName)
                        {
                            surfaceId = sid;
                            break;
                        }
                    }

                    if (surfaceId.IsNull)
                    {
                        surfaceId = TinSurface.Create(db, _currentSurfaceName);
                    }

                    if (!surfaceId.IsNull && !surfaceId.IsErased)
                    {
                        var surface = acTrans.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;

                        // Remove apenas operações de linhas de quebra e fronteiras geradas anteriormente
                        for (int i = surface.Operations.Count - 1; i >= 0; i--)
                        {
                            // The loop walks from the end, so RemoveAt does not shift entries that
                            // have not been visited yet.
                            var op = surface.Operations[i];
                            if (op is Autodesk.Civil.DatabaseServices.SurfaceOperationAddBreakline ||
                                op is Autodesk.Civil.DatabaseServices.SurfaceOperationAddBoundary)
                            {
                                surface.Operations.RemoveAt(i);
                            }
                        }

                        // Converte o Polyline3d que desenhamos no CAD em Breakline estático da superfície
                        var breakLineIds = new ObjectIdCollection(_currentRampLines.ToArray());
                        // The whole current list goes in as a single group, which replaces the
                        // breakline operations removed above.
                        surface.BreaklinesDefinition.AddStandardBreaklines(breakLineIds, 0.01, 0, 0, 0);

                        // Injeta as fronteiras externas (Boundary) se houver
                        if (_currentBoundary != null && _currentBoundary.Count > 2)
                        {
                            try
                            {
                                // Added only when the boundary has at least three points, the
                                // minimum that encloses an area; if adding it throws, the surface
                                // is still rebuilt without it.
                                surface.BoundariesDefinition.AddBoundaries(_currentBoundary, 1.0, SurfaceBoundaryType.Outer, true);
                            }
                            catch { /* Ignorado se a fronteira não puder ser adicionada */ }
                        }

                        // The surface is rebuilt after the operations change, so it reflects the
                        // new breaklines and boundary before the commit.
                        surface.Rebuild();
                    }

                    acTrans.Commit();
                }
            }

            doc.Editor.UpdateScreen();
        }

        /// <summary>
        /// This only forgets state. The next UpdateRampDrawing will not erase the lines already
        /// drawn, and the next GenerateSurface will create a surface with a fresh name.
        /// </summary>
        public void CommitAndReset()
        {
            _currentRampLines.Clear();
            _currentBoundary = null;
            _currentSurfaceName = string.Empty;
        }
    }
}
