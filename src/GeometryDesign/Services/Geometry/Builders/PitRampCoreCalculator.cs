/*
 * Works out the plan path of a pit ramp that climbs from a point on the base outline towards the
 * target outline, then writes the ramp's inner and outer edge points, corner points, grade,
 * lengths and height difference into the shared RampContext. CalculateMainRamp calls TraceRampPath
 * twice. The first trace uses the angle that gives the requested grade and measures how far the
 * path runs before it meets the target. The second uses the angle for the grade that closes the
 * height difference over that distance. TraceRampPath moves from corner to corner of the base
 * outline, using GetVerticesDistancesInDirection for the order of corners and
 * GetBisectorAtDistance for where each leg ends. It stops where a leg crosses a flattened copy of
 * the target. Elevations are then interpolated by distance along the second trace.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Utils;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services.Geometry.Builders
{
    public class PitRampCoreCalculator : IRampCoreCalculator
    {
        /// <summary>
        /// If either curve is missing, the method returns and leaves the context untouched.
        /// </summary>
        public void CalculateMainRamp(RampContext ctx)
        {
            if (ctx.BaseCurve == null || ctx.TargetCurve == null)
                return;

            // 1. Definir declividade teórica (SideSlope e RampSlope)
            double sideSlope = 1.0 / ctx.Parameters.SideSlope;
            // The side slope above is the reciprocal of the parameter, so a SideSlope of 2 gives a
            // face gradient of 0.5.
            double startDist = ctx.StartDistance;

            double baseElevation = ctx.BaseCurve.GetPointAtDist(startDist).Z;

            // 2. Definir cota alvo
            double targetElevation = ctx.TargetCurve.GetPointAtDist(0.0).Z;

            // deltaZ is unsigned and elevDir carries the sign; for example, base 100 and target 90
            // give deltaZ 10 and elevDir -1.
            double deltaZ = System.Math.Abs(targetElevation - baseElevation);
            double elevDir = targetElevation > baseElevation ? 1.0 : -1.0;

            double dirFactor = ctx.Parameters.InvertDirection ? -1.0 : 1.0;
            double sideFactor = ctx.Parameters.InvertSide ? -1.0 : 1.0;

            // A plan copy of the target with the same vertices, bulges and closure at elevation
            // zero, so it can be intersected with the Z=0 legs built in TraceRampPath; a target
            // that is not a Polyline leaves it empty, and then no leg can end on the target.
            Polyline flatTarget = new Polyline();
            if (ctx.TargetCurve is Polyline targetPoly)
            {
                for (int i = 0; i < targetPoly.NumberOfVertices; i++)
                {
                    flatTarget.AddVertexAt(i, targetPoly.GetPoint2dAt(i), targetPoly.GetBulgeAt(i), 0.0, 0.0);
                }
                flatTarget.Closed = targetPoly.Closed;
            }

            // Defaults to 0.10 when no positive grade is given; the clamp keeps the Asin argument
            // below 1, so a grade of 0.6 on a 0.5 face becomes 0.49.
            double targetSlope = ctx.Parameters.RampSlope > 0 ? ctx.Parameters.RampSlope : 0.10;
            if (targetSlope >= sideSlope) targetSlope = sideSlope - 0.01;
            // A path crossing a face of gradient S at angle a to its contours climbs at S times
            // sin(a), so a = asin(grade / S); for example, 0.10 on a 0.5 face gives asin(0.2),
            // about 0.201 rad.
            double theoreticalDeviation = System.Math.Asin(targetSlope / sideSlope);

            // InvertSide mirrors the rotation, so the path turns to the other side of the base
            // tangent.
            double actualDeviation = ctx.Parameters.InvertSide ? -theoreticalDeviation : theoreticalDeviation;

            List<Point2d> pathInternal;
            List<Point2d> pathExternal;
            List<double> accDistances;
            List<Point3d> toePoints;
            // In this first trace only the returned plan length is used; the paths it produces are
            // not kept.
            double lateralDistance = TraceRampPath(ctx, startDist, actualDeviation, dirFactor, sideFactor, flatTarget,
                                                   baseElevation, out pathInternal, out pathExternal,
                                                   out accDistances, out toePoints);

            // 5. Calcular RampSlopeReal (Inclinação real "pé a pé")
            double realSlope = deltaZ / System.Math.Max(0.1, lateralDistance);
            // The real grade is the height difference over the traced plan length, with the length
            // floored at 0.1 to avoid dividing by zero. For example, 10 over 125 gives 0.08, and
            // on a 0.5 face the second trace then turns by asin(0.16).
            if (realSlope >= sideSlope) realSlope = sideSlope - 0.01;
            double realDeviation = System.Math.Asin(realSlope / sideSlope);
            double finalDeviation = ctx.Parameters.InvertSide ? -realDeviation : realDeviation;

            // Limpar lista de pontos de pé para a geração visual
            ctx.PitInternalPoints.Clear();
            ctx.PitExternalPoints.Clear();
            ctx.BaseToePoints.Clear();

            // Re-traçar a rampa visual com a inclinação final preservando HasValidL e acumulando distâncias
            TraceRampPath(ctx, startDist, finalDeviation, dirFactor, sideFactor, flatTarget, baseElevation,
                          out var visInternal, out var visExternal, out var visDistances, out var visToePoints);

            // Salvar pontos de pé/base coletados
            ctx.BaseToePoints.AddRange(visToePoints);

            // The plan length is the last accumulated distance, or 0 when nothing was traced.
            double rampLength2D = visDistances.Count > 0 ? visDistances.Last() : 0.0;
            // For example, a plan length of 125 and deltaZ of 10 give about 125.40.
            double rampLength3D = System.Math.Sqrt(System.Math.Pow(rampLength2D, 2) + System.Math.Pow(deltaZ, 2));

            if (ctx.GeometryResult != null)
            {
                // Stored as a percentage, so 0.08 becomes 8.
                ctx.GeometryResult.RampSlopePercent = realSlope * 100.0;
                ctx.GeometryResult.RampLength2D = rampLength2D;
                ctx.GeometryResult.RampLength3D = rampLength3D;
            }

            // 7. Interpolar a elevação z linearmente ao longo do comprimento acumulado exato simulado
            for (int i = 0; i < visInternal.Count; i++)
            {
                // For example, base 100, realSlope 0.08, elevDir -1 and distance 50 give 96; the
                // inner and outer points at the same index share this elevation.
                double interpZ = baseElevation + visDistances[i] * realSlope * elevDir;
                if (i == visInternal.Count - 1) interpZ = targetElevation; // Garantir fechamento preciso no alvo no último vértice

                ctx.PitInternalPoints.Add(new Point3d(visInternal[i].X, visInternal[i].Y, interpZ));
                ctx.PitExternalPoints.Add(new Point3d(visExternal[i].X, visExternal[i].Y, interpZ));
            }

            // Disposed only after both traces, because each trace intersects its legs against it.
            if (flatTarget != null && !flatTarget.IsDisposed)
            {
                flatTarget.Dispose();
            }

            // 6. Calcular A_Base / CurveLeft e A_Top / CurveRight
            if (ctx.PitInternalPoints.Any())
            {
                // Corner points are set only when the trace produced points; otherwise they keep
                // whatever values they had before.
                ctx.EndInner = ctx.PitInternalPoints.Last();
                ctx.EndOuter = ctx.PitExternalPoints.Last();
                ctx.StartOuter = ctx.PitExternalPoints.First();
            }
            // The height difference is stored even when no points were produced.
            ctx.DeltaZ = deltaZ;
            if (ctx.GeometryResult != null) ctx.GeometryResult.DeltaZ = deltaZ;
        }

        /// <summary>
        /// Returns the accumulated plan length of the accepted legs. The four output lists run in
        /// parallel: the start entry plus one entry per leg, holding the inner point, the outer
        /// point, the distance so far and the toe on the base curve.
        /// </summary>
        private double TraceRampPath(RampContext ctx, double startDist, double actualDeviation, double dirFactor, double sideFactor, Polyline flatTarget,
                                     double startElevation,
                                     out List<Point2d> pathInternal, out List<Point2d> pathExternal,
                                     out List<double> accDistances, out List<Point3d> toePoints)
        {
            pathInternal = new List<Point2d>();
            pathExternal = new List<Point2d>();
            accDistances = new List<double>();
            toePoints = new List<Point3d>();

            // The full curve length is used below to wrap distances that run past either end back
            // onto the curve.
            double totalDist = ctx.BaseCurve.GetDistanceAtParameter(ctx.BaseCurve.EndParam);
            Point3d startPoint3d = ctx.BaseCurve.GetPointAtDist(startDist);
            Vector3d firstDeriv = ctx.BaseCurve.GetFirstDerivative(ctx.BaseCurve.GetParameterAtDistance(startDist)).GetNormal();

            // The leg direction starts as the base tangent in plan, reversed when InvertDirection
            // is set, and is then rotated by the deviation.
            Vector2d outwardFlat = new Vector2d(firstDeriv.X * dirFactor, firstDeriv.Y * dirFactor).GetNormal();
            Vector2d deviatedDir = outwardFlat.RotateBy(actualDeviation);

            Point2d pStart = new Point2d(startPoint3d.X, startPoint3d.Y);
            // The left-hand normal of the tangent, flipped once for InvertDirection and again by
            // sideFactor, gives the side on which the outer edge lies, Width away from the inner
            // edge.
            Vector2d v = new Vector2d(-firstDeriv.Y, firstDeriv.X).GetNormal();
            if (ctx.Parameters.InvertDirection)
                v = v.Negate();
            v = v * sideFactor;

            Point2d outStart;
            // When the context holds a valid L point, its outer point replaces the computed offset
            // start.
            if (ctx.HasValidL)
            {
                var ptLExt = ctx.PtLOuter;
                outStart = new Point2d(ptLExt.X, ptLExt.Y);
            }
            else
            {
                outStart = pStart + v * ctx.Parameters.Width;
            }

            toePoints.Add(startPoint3d);
            pathInternal.Add(pStart);
            pathExternal.Add(outStart);

            accDistances.Add(0.0);

            var vertsDists = GetVerticesDistancesInDirection(ctx.BaseCurve, startDist, ctx.Parameters.InvertDirection);
            double currentAcc = 0.0;

            foreach (double vertDist in vertsDists)
            {
                Vector2d bisector = GetBisectorAtDistance(ctx.BaseCurve, vertDist);
                // Wraps the distance into the range 0 to the total length; with a total of 100, a
                // distance of 130 maps to 30 and -20 maps to 80.
                Point3d pVert3d = ctx.BaseCurve.GetPointAtDist(((vertDist % totalDist) + totalDist) % totalDist);
                Point2d pVert2d = new Point2d(pVert3d.X, pVert3d.Y);

                // Each leg runs from pStart along deviatedDir to where it meets the line through
                // the corner along the corner's bisector; if no intersection is reported, the
                // corner is skipped and pStart stays where it is.
                if (PitModeler.Utils.IntersectionPoint(pStart, deviatedDir, pVert2d, bisector, out Point2d intPt, 1e-12))
                {
                    bool isFinal = false;

                    using (var tempLine = new Line(new Point3d(pStart.X, pStart.Y, 0), new Point3d(intPt.X, intPt.Y, 0)))
                    {
                        Point3dCollection intersectedPoints = new Point3dCollection();
                        if (flatTarget != null && flatTarget.NumberOfVertices > 1)
                        {
                            // OnBothOperands counts only crossings that lie within the leg and on
                            // the target itself.
                            tempLine.IntersectWith(flatTarget, Intersect.OnBothOperands, intersectedPoints, System.IntPtr.Zero, System.IntPtr.Zero);
                        }

                        double segmentLength = (intPt - pStart).Length;

                        if (intersectedPoints.Count > 0)
                        {
                            // A crossing shortens the leg to the first reported intersection point
                            // and ends the path after this leg.
                            intPt = new Point2d(intersectedPoints[0].X, intersectedPoints[0].Y);
                            segmentLength = (intPt - pStart).Length;
                            isFinal = true;

                            currentAcc += segmentLength;
                            // The toe is the base-curve point nearest to the leg's end, placed at
                            // the start elevation; passing false keeps the point on the curve
                            // without extending it.
                            Point3d toe = ctx.BaseCurve.GetClosestPointTo(new Point3d(intPt.X, intPt.Y, startElevation), false);
                            toePoints.Add(toe);
                        }
                        else
                        {
                            currentAcc += segmentLength;
                            // Without a crossing, the corner itself is recorded as the toe.
                            toePoints.Add(pVert3d);
                        }
                    }

                    // The outer point is offset perpendicular to the leg, not to the base curve,
                    // on the side chosen by sideFactor.
                    Vector2d perp = deviatedDir.GetPerpendicularVector() * sideFactor;
                    Point2d intOut = intPt + perp * ctx.Parameters.Width;

                    pathInternal.Add(intPt);
                    pathExternal.Add(intOut);
                    accDistances.Add(currentAcc);

                    if (isFinal)
                        break;

                    pStart = intPt;

                    // The next leg's direction comes from the tangent 0.001 of a parameter past
                    // the corner in the direction of travel, which is the tangent of the following
                    // segment.
                    double currentParam = ctx.BaseCurve.GetParameterAtDistance(((vertDist % totalDist) + totalDist) % totalDist);
                    double dParam = ctx.Parameters.InvertDirection ? -0.001 : 0.001;
                    double nextParam = currentParam + dParam;

                    // On a closed outline the edge before its start is the one before its end.
                    if (nextParam < ctx.BaseCurve.StartParam) nextParam = ctx.BaseCurve.Closed ? ctx.BaseCurve.EndParam + dParam : ctx.BaseCurve.StartParam;
                    // Past the end, the parameter is held at EndParam.
                    if (nextParam > ctx.BaseCurve.EndParam) nextParam = ctx.BaseCurve.EndParam;

                    var newDeriv = ctx.BaseCurve.GetFirstDerivative(nextParam).GetNormal();
                    outwardFlat = new Vector2d(newDeriv.X * dirFactor, newDeriv.Y * dirFactor).GetNormal();
                    deviatedDir = outwardFlat.RotateBy(actualDeviation);

                    // Stops once the accumulated length exceeds 10000, which bounds the walk over
                    // the two laps listed for a closed outline.
                    if (currentAcc > 10000.0) break;
                }
            }

            return currentAcc;
        }

        /// <summary>
        /// Returns the distances of the polyline's vertices lying strictly ahead of startDist in
        /// the direction of travel, nearest first. For example, a closed 10-unit square starting at
        /// 15 going forward gives 20, 30, 40, 50, 60, 70. A curve that is not a Polyline gives an
        /// empty list, so the trace keeps only its start point.
        /// </summary>
        private List<double> GetVerticesDistancesInDirection(Curve curve, double startDist, bool invert)
        {
            List<double> verts = new List<double>();
            double total = curve.GetDistanceAtParameter(curve.EndParam);

            if (curve is Polyline poly)
            {
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    double d = poly.GetDistanceAtParameter(i);
                    if (!invert && d > startDist)
                        verts.Add(d);
                    else if (invert && d < startDist)
                        verts.Add(d);
                }
                // A closed polyline also lists every vertex a second time, one full length further
                // on, so the path can pass the seam and continue around.
                if (poly.Closed)
                {
                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        double d = poly.GetDistanceAtParameter(i);
                        verts.Add(invert ? d - total : d + total);
                    }
                }
            }

            // Sorted ascending when going forward and descending when inverted, so the first entry
            // is always the nearest corner in the direction of travel.
            if (!invert)
                return verts.OrderBy(d => d).ToList();
            else
                return verts.OrderByDescending(d => d).ToList();
        }

        private Vector2d GetBisectorAtDistance(Curve curve, double dist)
        {
            double total = curve.GetDistanceAtParameter(curve.EndParam);
            double param = curve.GetParameterAtDistance(((dist % total) + total) % total);
            // Tangents just before and after the vertex; at the ends of an open curve they are
            // clamped to the end parameters, while on a closed one the tangent before the start is
            // the one before the end.
            double pBefore = System.Math.Max(curve.StartParam, param - 0.0001);
            if (curve.Closed && param - 0.0001 < curve.StartParam) pBefore = curve.EndParam - 0.0001;
            double pAfter = System.Math.Min(curve.EndParam, param + 0.0001);

            Vector3d d1 = curve.GetFirstDerivative(pBefore).GetNormal();
            Vector3d d2 = curve.GetFirstDerivative(pAfter).GetNormal();

            // These are the left-hand normals of the tangents before and after the corner; their
            // normalised sum bisects the corner. For example, tangents (1,0) then (0,1) give
            // normals (0,1) and (-1,0) and a bisector along (-1,1)/√2. On a straight stretch the
            // bisector is the normal itself.
            Vector2d v1 = new Vector2d(-d1.Y, d1.X).GetNormal();
            Vector2d v2 = new Vector2d(-d2.Y, d2.X).GetNormal();

            return (v1 + v2).GetNormal();
        }
    }
}
