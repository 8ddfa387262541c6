/*
 * Turns the point lists and corner points in a RampContext into surface input: up to four
 * breakline loops (ramp, pit slope, lane L, lane T) and one boundary polygon, all written to the
 * given GeometryResult. Each loop runs forward along one edge and back along the other, so its
 * points trace a closed outline. The boundary walks the internal edges from lane T through lane L
 * and the base toe to the ramp's end corners. It then returns along the external edges, dropping
 * points where consecutive pieces join. When a fillet applies, the same arc replaces the outer
 * start corner in the pit-slope loop and in the boundary.
 */
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services.Interfaces;
using GeometryDesign.Utils;

namespace GeometryDesign.Services.Builders
{
    public class SurfaceBuilder : ISurfaceBuilder
    {
        public void BuildBreaklinesAndBoundary(RampContext ctx, GeometryResult result)
        {
            // Clearing first means a repeated call on the same result replaces its breaklines
            // instead of appending to them.
            result.RampBreaklines.Clear();
            // Radii of 0.01 or less are treated as no fillet. A fillet rounds the outer start corner,
            // where lane L's outer edge meets the ramp's, and its arc takes that corner's place.
            bool fillet = ctx.HasValidL && ctx.Parameters.FilletRadius > 0.01;

            // Rampa
            if (ctx.BaseToePoints.Count > 1 && ctx.PitInternalPoints.Count > 1)
            {
                Point3dCollection rampLine = new Point3dCollection();
                foreach (var pt in ctx.BaseToePoints)
                    rampLine.Add(pt);

                // For example, toe points A,B and internal points P0,P1 give the loop A,B,P1,P0.
                for (int i = ctx.PitInternalPoints.Count - 1; i >= 0; i--)
                    rampLine.Add(ctx.PitInternalPoints[i]);

                result.RampBreaklines.Add(rampLine);
            }

            // Pit sloping
            if (ctx.PitInternalPoints.Count > 1 && ctx.PitExternalPoints.Count > 1)
            {
                Point3dCollection pitSlopeLine = new Point3dCollection();
                foreach (var pt in ctx.PitInternalPoints)
                    pitSlopeLine.Add(pt);

                pitSlopeLine.Add(ctx.EndOuter);

                // With a fillet, index 0 is left out because the arc added below stands in for it;
                // for example, four external points add indices 3,2,1.
                for (int i = ctx.PitExternalPoints.Count - 1; i >= (fillet ? 1 : 0); i--)
                    pitSlopeLine.Add(ctx.PitExternalPoints[i]);

                // The arc runs from the ramp's outer edge to lane L's and the loop closes from it.
                if (fillet)
                {
                    var filletPts = GeometryMathUtils.CreateFillet(
                        ctx.PtLOuter, ctx.StartOuter, ctx.PitExternalPoints.Take(2).Last(), ctx.Parameters.FilletRadius);

                    for (int i = filletPts.Count - 1; i >= 0; i--)
                        pitSlopeLine.Add(filletPts[i]);
                }

                result.RampBreaklines.Add(pitSlopeLine);
            }

            // Faixa L
            if (ctx.HasValidL && ctx.LaneLInternalPoints.Count > 1)
            {
                Point3dCollection laneLLine = new Point3dCollection();
                foreach (var pt in ctx.LaneLInternalPoints)
                    laneLLine.Add(pt);

                for (int i = ctx.LaneLExternalPoints.Count - 1; i >= 0; i--)
                    laneLLine.Add(ctx.LaneLExternalPoints[i]);

                result.RampBreaklines.Add(laneLLine);
            }

            // Faixa T
            if (ctx.HasValidT && ctx.LaneTInternalPoints.Count > 1)
            {
                Point3dCollection laneTLine = new Point3dCollection();
                foreach (var pt in ctx.LaneTInternalPoints)
                    laneTLine.Add(pt);

                for (int i = ctx.LaneTExternalPoints.Count - 1; i >= 0; i--)
                    laneTLine.Add(ctx.LaneTExternalPoints[i]);

                result.RampBreaklines.Add(laneTLine);
            }

            // Boundary
            Point3dCollection bound = new Point3dCollection();

            // Internal edge
            if (ctx.HasValidT)
            {
                foreach (var pt in ctx.LaneTInternalPoints)
                    bound.Add(pt);
            }

            if (ctx.HasValidL)
            {
                // When lane T's edge is already in the boundary, L's first point is dropped so the
                // joint between the two edges is not listed twice.
                var iterL = ctx.HasValidT ? ctx.LaneLInternalPoints.Skip(1) : ctx.LaneLInternalPoints;
                foreach (var pt in iterL)
                    bound.Add(pt);
            }

            if (ctx.BaseToePoints.Count > 0)
            {
                // The base toe's first point is skipped whenever a lane edge precedes it.
                var iterBase = (!ctx.HasValidL && !ctx.HasValidT) ? ctx.BaseToePoints : ctx.BaseToePoints.Skip(1);
                foreach (var pt in iterBase)
                    bound.Add(pt);
            }

            // After the two end corners, the external walk starts at the second-to-last pit
            // external point and stops before index 0 when a fillet replaces it; with no external
            // points it adds nothing.
            bound.Add(ctx.EndInner);
            bound.Add(ctx.EndOuter);

            // External edge
            for (int i = ctx.PitExternalPoints.Count - 2; i >= (fillet ? 1 : 0); i--)
                bound.Add(ctx.PitExternalPoints[i]);

            if (ctx.HasValidL)
            {
                if (fillet)
                {
                    var filletPts = GeometryMathUtils.CreateFillet(
                        ctx.PtLOuter, ctx.StartOuter, ctx.PitExternalPoints.Take(2).Last(), ctx.Parameters.FilletRadius);

                    for (int i = filletPts.Count - 1; i >= 0; i--)
                        bound.Add(filletPts[i]);
                }
                // With a fillet, L's last external point gives way to the arc; for example, three
                // points add indices 1,0 instead of 2,1,0.
                for (int i = ctx.LaneLExternalPoints.Count - (fillet ? 2 : 1); i >= 0; i--)
                    bound.Add(ctx.LaneLExternalPoints[i]);
            }

            if (ctx.HasValidT)
            {
                // When lane L is present, T's last external point is skipped, as at the other
                // joints between pieces.
                int laneTEndIdx = ctx.HasValidL ? ctx.LaneTExternalPoints.Count - 2 : ctx.LaneTExternalPoints.Count - 1;
                for (int i = laneTEndIdx; i >= 0; i--)
                {
                    // Prevents duplicate point at connection between ramp external and lane T
                    if (i == 0 && ctx.HasValidT && bound.Count > 0 && bound[0].DistanceTo(ctx.LaneTExternalPoints[0]) < 0.001)
                        continue;

                    bound.Add(ctx.LaneTExternalPoints[i]);
                }
            }

            result.Boundary = bound;
        }
    }
}
