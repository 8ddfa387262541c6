/*
 * Declares the drawing-side operations grading depends on: prompting for a base polyline and a
 * region along it, and reading, setting or shifting elevations. It also covers sampling a named
 * surface directly or through a SurfaceCache built over a bounding box, drawing result lines,
 * building a surface from a GradingResult, and committing changes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using GradingDesign.Models;
using System.Collections.Generic;

namespace GradingDesign.Services.Interfaces
{
    public interface ICivil3DService
    {
        ObjectId PromptForBasePolyline();
        List<string> GetAvailableSurfaceNames();
        double GetSurfaceElevationAt(string surfaceName, double x, double y);
        void DrawGradingLines(GradingResult result);
        void CreateGradingSurface(string surfaceName, GradingResult result, ObjectId basePolylineId);
        void CommitAndReset();
        double GetPolylineElevation(ObjectId polylineId);
        void SetPolylineElevation(ObjectId polylineId, double elevation);
        void MoveEntityZ(ObjectId entityId, double deltaZ);
        SurfaceCache GetSurfaceCache(string surfaceName, double minX, double minY, double maxX, double maxY);
        bool PromptForPolylineRegion(ObjectId polylineId, out double startDist, out double endDist);
    }
}
