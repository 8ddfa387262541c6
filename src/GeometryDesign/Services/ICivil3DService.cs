/*
 * Declares the drawing-side operations: prompting for a polyline and a vertex, redrawing the ramp
 * from a result, generating a surface, and committing.
 */
using GeometryDesign.Models;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace GeometryDesign.Services
{
    public interface ICivil3DService
    {
        ObjectId PromptForPolyline(string promptMessage);
        Point3d PromptForVertex(string promptMessage);
        void UpdateRampDrawing(GeometryResult geometry, RampParameters parameters);
        void GenerateSurface();
        void CommitAndReset();
    }
}
