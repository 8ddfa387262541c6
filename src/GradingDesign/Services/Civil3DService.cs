/*
 * Wraps the Civil 3D and AutoCAD calls the pad design needs, always against the document active at
 * the time of the call. Prompts return ObjectId.Null or false when the user cancels. Reads open a
 * transaction and leave it uncommitted, while writes lock the document and commit. GetSurfaceCache
 * copies the named TIN surface's triangles near a box, so elevations can be sampled outside a
 * transaction. DrawGradingLines erases what _previewIds holds and records what it draws in its
 * place. CreateGradingSurface draws its own breaklines, which are not tracked and so are never
 * erased by a later preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services.Interfaces;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingDesign.Services
{
    /// <summary>
    /// The drawing side of the pad design: picks, surface reads, the live preview and the committed
    /// surface. It is called from the palette, so every write locks the document. The preview ids are
    /// kept between calls, so each redraw replaces the previous one until CommitAndReset.
    /// </summary>
    public class Civil3DService : ICivil3DService
    {
        /// <summary>
        /// Ids of the entities from the last preview. Ids already erased or invalid are skipped
        /// when the next preview clears them.
        /// </summary>
        private readonly List<ObjectId> _previewIds = new List<ObjectId>();

        private static Document Doc => Application.DocumentManager.MdiActiveDocument;

        public ObjectId PromptForBasePolyline()
        {
            var opts = new PromptEntityOptions("\nSelecione a polilinha do platô: ");
            opts.SetRejectMessage("\nSelecione uma Polyline.");
            // The second argument asks for an exact class match, so only lightweight Polyline
            // entities are accepted.
            opts.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult result = Doc.Editor.GetEntity(opts);
            return result.Status == PromptStatus.OK ? result.ObjectId : ObjectId.Null;
        }

        public bool PromptForPolylineRegion(ObjectId polylineId, out double startDist, out double endDist)
        {
            // Both outputs are zero whenever the method returns false.
            startDist = endDist = 0;
            PromptPointResult start = Doc.Editor.GetPoint(new PromptPointOptions("\nInício da região na polilinha: "));
            if (start.Status != PromptStatus.OK) return false;
            PromptPointResult end = Doc.Editor.GetPoint(new PromptPointOptions("\nFim da região na polilinha: "));
            if (end.Status != PromptStatus.OK) return false;

            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var polyline = (Polyline)tr.GetObject(polylineId, OpenMode.ForRead);
                // Each pick is projected to the nearest point of the polyline, not beyond its
                // ends, and turned into a distance along it. The two distances are not sorted, so
                // start may exceed end; the calculator's SetRegion takes their minimum and
                // maximum.
                startDist = polyline.GetDistAtPoint(polyline.GetClosestPointTo(start.Value, false));
                endDist = polyline.GetDistAtPoint(polyline.GetClosestPointTo(end.Value, false));
            }
            return true;
        }

        /// <summary>The names of the drawing's TIN surfaces, never null.</summary>
        public List<string> GetAvailableSurfaceNames()
        {
            // Surfaces that are not TIN surfaces are dropped, and a drawing with none yields an
            // empty list.
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                return CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>()
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<TinSurface>().Select(s => s.Name).ToList();
        }

        /// <summary>
        /// Matches the name exactly. When two TIN surfaces share a name, the first id returned
        /// wins. No match throws ArgumentException rather than returning null.
        /// </summary>
        private static TinSurface FindSurface(Transaction tr, string surfaceName) =>
            CivilApplication.ActiveDocument.GetSurfaceIds().Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead))
                .OfType<TinSurface>().FirstOrDefault(s => s.Name == surfaceName)
            ?? throw new ArgumentException("Superfície não encontrada: " + surfaceName);

        public double GetSurfaceElevationAt(string surfaceName, double x, double y)
        {
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                return FindSurface(tr, surfaceName).FindElevationAtXY(x, y);
        }

        public SurfaceCache GetSurfaceCache(string surfaceName, double minX, double minY, double maxX, double maxY)
        {
            var cache = new SurfaceCache();
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (TinSurfaceTriangle t in FindSurface(tr, surfaceName).GetTriangles(false))
                {
                    Point3d a = t.Vertex1.Location, b = t.Vertex2.Location, c = t.Vertex3.Location;
                    // A triangle is skipped only when its plan bounding box lies wholly to one
                    // side of the query box. So every triangle overlapping the box is kept, plus
                    // some near a corner whose bounds alone overlap. Example: with the box at X 0
                    // to 10, a triangle spanning X -3 to 1 is kept, and one spanning -5 to -1 is
                    // skipped.
                    if (Math.Max(a.X, Math.Max(b.X, c.X)) < minX || Math.Min(a.X, Math.Min(b.X, c.X)) > maxX
                        || Math.Max(a.Y, Math.Max(b.Y, c.Y)) < minY || Math.Min(a.Y, Math.Min(b.Y, c.Y)) > maxY) continue;
                    cache.AddTriangle(a, b, c);
                }
            }
            return cache;
        }

        public double GetPolylineElevation(ObjectId polylineId)
        {
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
                return ((Polyline)tr.GetObject(polylineId, OpenMode.ForRead)).Elevation;
        }

        public void SetPolylineElevation(ObjectId polylineId, double elevation)
        {
            // Elevation is the lightweight polyline's single Z, so all its vertices move together.
            using (Doc.LockDocument())
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                ((Polyline)tr.GetObject(polylineId, OpenMode.ForWrite)).Elevation = elevation;
                tr.Commit();
            }
        }

        /// <summary>Moves the pad up (or down) by deltaZ from where it is now.</summary>
        public void MoveEntityZ(ObjectId entityId, double deltaZ) =>
            SetPolylineElevation(entityId, GetPolylineElevation(entityId) + deltaZ);

        /// <summary>Replaces the previous preview: ribs in cut red, in fill green, daylight yellow, the graded edge cyan, benches magenta.</summary>
        public void DrawGradingLines(GradingResult result)
        {
            using (Doc.LockDocument())
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                // Erasing and redrawing share one transaction, so the old and new preview change
                // in the same commit.
                foreach (ObjectId id in _previewIds.Where(id => id.IsValid && !id.IsErased))
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                _previewIds.Clear();

                var space = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                // Each point list is paired with its ACI color index. The daylight line and the
                // graded edge are appended last as single entries.
                var lines = result.CutLines.Select(l => (l, (short)1)).Concat(result.FillLines.Select(l => (l, (short)3)))
                    .Concat(result.FeatureLines.Select(l => (l, (short)6)))
                    .Concat(new[] { (result.DaylightLine, (short)2), (result.BaseRegionLine, (short)4) });
                // Lists with fewer than two points draw nothing and add no id, since a polyline
                // needs two vertices.
                foreach (var (points, color) in lines)
                    if (points.Count > 1) _previewIds.Add(AddPolyline3d(tr, space, points, color));
                tr.Commit();
            }
            // Called after the commit, so the new entities are on screen.
            Doc.Editor.UpdateScreen();
        }

        private static ObjectId AddPolyline3d(Transaction tr, BlockTableRecord space, Point3dCollection points, short color)
        {
            // Always drawn open; a closed daylight loop shows as closed through its repeated first
            // point.
            var line = new Polyline3d(Poly3dType.SimplePoly, points, false) { Color = Color.FromColorIndex(ColorMethod.ByAci, color) };
            ObjectId id = space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            return id;
        }

        /// <summary>
        /// A new TIN surface from the grading's breaklines (drawn as 3D polylines) and the pad outline,
        /// bounded by the pad edge and the daylight line.
        /// </summary>
        public void CreateGradingSurface(string surfaceName, GradingResult result, ObjectId basePolylineId)
        {
            using (Doc.LockDocument())
            using (Transaction tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                // The pad polyline itself joins the breaklines. The others are new grey (ACI 8) 3D
                // polylines, committed with the surface and kept out of _previewIds.
                var breaklines = new List<ObjectId> { basePolylineId };
                breaklines.AddRange(result.AllBreaklines.Where(l => l.Count > 1).Select(l => AddPolyline3d(tr, space, l, 8)));

                var surface = (TinSurface)tr.GetObject(TinSurface.Create(Doc.Database, surfaceName), OpenMode.ForWrite);
                surface.BreaklinesDefinition.AddStandardBreaklines(new ObjectIdCollection(breaklines.ToArray()), 0.01, 0, 0, 0);
                Point3dCollection boundary = Boundary(result);
                // A boundary of fewer than three points is not added.
                if (boundary.Count > 2) surface.BoundariesDefinition.AddBoundaries(boundary, 1.0, SurfaceBoundaryType.Outer, true);
                // Rebuilt after both definitions are set, so the triangles reflect the breaklines
                // and the boundary.
                surface.Rebuild();
                tr.Commit();
            }
            Doc.Editor.UpdateScreen();
        }

        /// <summary>
        /// The daylight line when it closes around the pad; otherwise the graded edge followed by the
        /// daylight line back.
        /// </summary>
        private static Point3dCollection Boundary(GradingResult result)
        {
            Point3dCollection daylight = result.DaylightLine;
            // The calculator repeats the first catch point only for a closed pad graded all round
            // with more than two catch points, and this test recognises that case.
            if (daylight.Count > 3 && daylight[0] == daylight[daylight.Count - 1]) return daylight;
            // Otherwise the ring runs along the graded edge and back along the daylight line. For
            // example, edge E0..E2 and daylight D0..D2 give E0, E1, E2, D2, D1, D0.
            return new Point3dCollection(result.BaseRegionLine.Cast<Point3d>().Concat(daylight.Cast<Point3d>().Reverse()).ToArray());
        }

        /// <summary>Forgets the preview, so the lines drawn last stay in the drawing.</summary>
        public void CommitAndReset() => _previewIds.Clear();
    }
}
