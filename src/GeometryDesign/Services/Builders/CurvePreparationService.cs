/*
 * Prepares the ramp's base curve on the shared RampContext and fixes where the ramp starts on it.
 * It first replaces ctx.BaseCurve with a laterally offset copy when LateralOffset is nonzero, then
 * rebuilds a polyline with extra vertices, and only then turns StartVertex into a distance. That
 * order matters, because distances and points are always measured on the final curve. Each
 * replaced curve is disposed, so ctx.BaseCurve is the only live curve when this returns, and
 * StartDistance and StartVertex both describe that one curve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services.Builders
{
    public class CurvePreparationService : ICurvePreparationService
    {
        public void PrepareBaseCurve(RampContext ctx)
        {
            // 1. Aplicar Offset Lateral
            if (ctx.Parameters.LateralOffset != 0)
            {
                try 
                {
                    // The signed offset distance picks the side. Only the first returned curve is
                    // kept.
                    var offsetCurves = ctx.BaseCurve.GetOffsetCurves(ctx.Parameters.LateralOffset);
                    if (offsetCurves != null && offsetCurves.Count > 0)
                    {
                        var newCurve = offsetCurves[0] as Curve;
                        // The old curve is disposed before the reference is swapped, so the
                        // context never keeps two base curves.
                        if (ctx.BaseCurve != null && !ctx.BaseCurve.IsDisposed) ctx.BaseCurve.Dispose();
                        ctx.BaseCurve = newCurve;
                        // Dispose extras if any
                        for (int i = 1; i < offsetCurves.Count; i++) offsetCurves[i].Dispose();
                    }
                }
                catch {
                    // Any failure inside the offset step, including a non-Curve first result,
                    // surfaces as this single exception, and the original exception is not
                    // attached.
                    throw new InvalidOperationException("Falha ao gerar o offset lateral da polilinha base.");
                }
            }

            // A divisor of 10 means a 250-unit polyline ends up with straight segments no longer
            // than 25.
            EnsureMaxSegmentLength(ctx, 10);

            // 2. Resolver o Ponto Inicial (Vértice) para Distância (Vital mesmo invertido)
            Point3d closestPt;
            try {
                // With extend set to false, the point is projected onto the curve itself and never
                // onto its extension.
                closestPt = ctx.BaseCurve.GetClosestPointTo(ctx.Parameters.StartVertex, false);
            } catch {
                throw new InvalidOperationException("Não foi possível encontrar o vértice na curva base.");
            }

            double vertexDist = 0;
            try {
                // If the parameter lookup throws, the point is projected onto the curve a second
                // time and the lookup is retried once.
                vertexDist = ctx.BaseCurve.GetDistanceAtParameter(ctx.BaseCurve.GetParameterAtPoint(closestPt));
            } catch {
                vertexDist = ctx.BaseCurve.GetDistanceAtParameter(
                    ctx.BaseCurve.GetParameterAtPoint(ctx.BaseCurve.GetClosestPointTo(closestPt, false))
                );
            }
            
            // 3. Calcular distância final com offset
            double maxDist = ctx.BaseCurve.GetDistanceAtParameter(ctx.BaseCurve.EndParam);
            // VertexOffset is signed. A vertex at 40 with offset -55 gives -15, which is clamped
            // to 0. On a 120-long curve, an offset of +100 gives 140, which is clamped to 120.
            double startDist = vertexDist + ctx.Parameters.VertexOffset;

            // Clamp (limitar entre 0 e Max)
            if (startDist < 0) startDist = 0;
            if (startDist > maxDist) startDist = maxDist;

            ctx.StartDistance = startDist;
            // StartVertex is overwritten with a point that lies exactly on the rebuilt curve.
            ctx.StartVertex = ctx.BaseCurve.GetPointAtDist(startDist);
        }

        /// <summary>
        /// Only Polyline curves longer than 0.01 are rebuilt. The new polyline passes through every
        /// original vertex and through evenly stepped points between them, and all its segments are
        /// straight.
        /// </summary>
        private void EnsureMaxSegmentLength(RampContext ctx, int resolutionDivisor)
        {
            if (!(ctx.BaseCurve is Polyline p)) return;

            double totalLen = p.GetDistanceAtParameter(p.EndParam);
            if (totalLen <= 0.01) return;

            double maxSegLen = totalLen / resolutionDivisor;
            List<double> nodeDistances = new List<double>();

            for (int i = 0; i < p.NumberOfVertices; i++)
            {
                double dist = p.GetDistanceAtParameter(i);
                nodeDistances.Add(dist);

                // For a closed polyline, the last vertex also owns the closing segment, whose end
                // distance is the full length.
                if (i < p.NumberOfVertices - 1 || p.Closed)
                {
                    double nextDist = (i == p.NumberOfVertices - 1 && p.Closed) ? totalLen : p.GetDistanceAtParameter(i + 1);
                    double segLen = nextDist - dist;

                    // Arc segments use a finer step of min(0.5, segLen/3). An arc 6 long is
                    // sampled every 0.5, and one 0.9 long every 0.3. Straight segments use
                    // maxSegLen.
                    double stepLength = p.GetSegmentType(i) == SegmentType.Arc ? Math.Min(0.5, segLen / 3.0) : maxSegLen;
                    
                    if (segLen > stepLength)
                    {
                        double cursor = dist + stepLength;
                        // Stopping 0.01 short of the next vertex keeps a sample from landing
                        // almost on top of it.
                        while (cursor < nextDist - 0.01)
                        {
                            nodeDistances.Add(cursor);
                            cursor += stepLength;
                        }
                    }
                }
            }

            var sortedDistances = nodeDistances.OrderBy(d => d).ToList();
            var finalDistances = new List<double>();
            // The -1000 start value means the first sorted distance is always kept. After that,
            // any distance within 0.01 of the last kept one is dropped.
            double lastAdded = -1000;
            
            foreach (var d in sortedDistances)
            {
                if (Math.Abs(d - lastAdded) > 0.01)
                {
                    finalDistances.Add(d);
                    lastAdded = d;
                }
            }

            // Vertices are added with zero bulge and width, so arcs become chords through their
            // sample points. Elevation and Closed are carried over.
            var newPl = new Polyline();
            newPl.Elevation = p.Elevation;
            newPl.Closed = p.Closed;

            int vertexCount = 0;
            for (int i = 0; i < finalDistances.Count; i++)
            {
                // On a closed polyline, a final distance equal to the full length would repeat the
                // start point, so it is skipped and Closed draws that segment instead.
                if (p.Closed && i == finalDistances.Count - 1 && Math.Abs(finalDistances[i] - totalLen) < 0.01) continue;
                
                Point3d pt3d = p.GetPointAtDist(finalDistances[i]);
                newPl.AddVertexAt(vertexCount++, new Point2d(pt3d.X, pt3d.Y), 0.0, 0.0, 0.0);
            }

            ctx.BaseCurve.Dispose();
            ctx.BaseCurve = newPl;
        }
    }
}
