/*
 * Contract for the AutoCAD and Civil 3D work behind the points palette: selecting COGO points and
 * drawing 3D polylines on a named layer from point lists, in the modes named by its methods and
 * numbered by the section headers. Implementations receive plain Point3d lists, so callers convert
 * selected points before calling.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System.Collections.Generic;

namespace FenlaTix.Services
{
    public interface ICadPointService
    {
        // =============================
        // 1 = 2 = 3 — POLYLINE (Path)
        // =============================
        
        List<CogoPoint> SelectCogoPoints();
        
        /// <summary>
        /// This builder takes an unordered sequence plus a start point, while the others take
        /// indexed lists.
        /// </summary>
        void Create3dPolylineByProximity(
            IEnumerable<Point3d> vertices,
            Point3d startPoint,
            string layerName);

        void CreateTwo3dPolylinesSideBySide(
            IReadOnlyList<Point3d> points,
            Point3d startA,
            Point3d startB,
            string layerName);
        // =============================
        // 4 — Número da Feição
        // =============================

        void Create3dPolylineByNumber(
            IReadOnlyList<Point3d> vertices,
            string layerName);

        // =============================
        // 5 — Pares geométricos (FEEL)
        // =============================

        void Create3dPolylinesPairwiseByGeometry(
            IReadOnlyList<Point3d> points,
            string layerName);

        // =============================
        // 6 — ESCADAS
        // =============================

        void CreateStairs(
             IReadOnlyList<Point3d> points,
              Point3d startA,
               Point3d startB,
            string layerName);
    }
}
