/*
 * Builds the acceleration lane point lists along ctx.BaseCurve around ctx.StartDistance, the value
 * PrepareBaseCurve stores. It places a taper part T and a parallel part L, reading the side from a
 * perpendicular to the tangent at the start. Each sample point on the curve becomes an internal
 * point, and an offset copy of it becomes the matching external point. The T width grows from 0 to
 * Width, while L keeps the full Width. Polyline vertices inside each range are sampled and offset
 * along the corner bisector, and range ends are offset along the normal. Finally, it sets the
 * control points and the HasValidL/HasValidT flags that GeometrySanitizerService checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services.Builders
{
    public class LaneCalculator : ILaneCalculator
    {
        public void CalculateAccelerationLanes(RampContext ctx)
        {
            // 1. Cálculo de Distâncias Alvo
            // No regime h1/h0, t começa onde a rampa começa (StartDistance)
            // e termina em StartDistance + LenL + LenT (eixo da faixa de aceleração)
            // Se invertGreide = true, inverte: t começa fora da via
            
            double startDist = ctx.StartDistance;
            double maxLen = ctx.BaseCurve.GetDistanceAtParameter(ctx.BaseCurve.EndParam);

            // With StartDistance 100, LengthL 30 and LengthT 50, the normal case gives DistL 70
            // and DistT 20. Inverted gives 130 and 180, and on a 150-long curve DistT is then
            // clamped to 150.
            if (ctx.Parameters.InvertDirection)
            {
                // t começa no StartDistance e termina após LenL + LenT
                ctx.DistL = startDist + ctx.Parameters.LengthL;
                ctx.DistT = ctx.DistL + ctx.Parameters.LengthT;
                
                if (ctx.DistL > maxLen) ctx.DistL = maxLen;
                if (ctx.DistT > maxLen) ctx.DistT = maxLen;
            }
            else
            {
                // t começa antes do StartDistance
                ctx.DistL = Math.Max(0, startDist - ctx.Parameters.LengthL);
                ctx.DistT = Math.Max(0, ctx.DistL - ctx.Parameters.LengthT);
            }

            // 2. Limpa Listas
            ctx.LaneLInternalPoints.Clear();
            ctx.LaneLExternalPoints.Clear();
            ctx.LaneTInternalPoints.Clear();
            // All four lists must already exist, because they are cleared in place and not
            // recreated.
            ctx.LaneTExternalPoints.Clear();

            // 3. Vetor Perpendicular (Lado)
            double paramStart = ctx.BaseCurve.GetParameterAtDistance(startDist);
            Vector3d startVec = ctx.BaseCurve.GetFirstDerivative(paramStart);
            // The tangent is reversed for inverted direction, so the perpendicular follows the
            // direction of travel.
            if (ctx.Parameters.InvertDirection) startVec = startVec.Negate();

            // (-y, x) turns the tangent 90° counterclockwise in XY, and InvertSide flips the
            // result to the other side.
            Vector3d perpVector = new Vector3d(-startVec.Y, startVec.X, 0).GetNormal();
            Vector3d finalDirection = ctx.Parameters.InvertSide ? perpVector.Negate() : perpVector;

            // 4. GERAÇÃO DA GEOMETRIA
            
            // --- PARTE T (Taper) ---
            var criticalsT = GetCriticalPointsInRange(ctx.BaseCurve, ctx.DistT, ctx.DistL);
            
            // Usa LengthT (comprimento total da faixa de aceleração) em vez de ctx.LenT (que está truncado ao distL)
            double totalLenT = ctx.Parameters.LengthT;

            foreach (var cp in criticalsT)
            {
                // Interpola largura baseado em quão "cedo" estamos no trecho T
                // largura 0 em cp.Distance = ctx.DistT, largura full em cp.Distance = ctx.DistL
                double distFromT = System.Math.Abs(cp.Distance - ctx.DistT);
                // With DistT 20, LengthT 50 and a sample at 45, the fraction is 25/50 = 0.5,
                // giving half width. If DistT was clamped, for example to 0 with DistL 30, the
                // width at DistL is only 0.6 of Width. A LengthT of 0.01 or less gives full width
                // everywhere.
                double fraction = totalLenT > 0.01 ? (distFromT / totalLenT) : 1.0;
                if (fraction > 1.0) fraction = 1.0;
                if (fraction < 0.0) fraction = 0.0;

                double currentWidth = fraction * ctx.Parameters.Width;
                var ptExt = CalculateOffsetPoint(ctx.BaseCurve, cp, currentWidth, finalDirection);

                // The internal point is the curve point itself, and the external point is offset
                // from it.
                ctx.LaneTInternalPoints.Add(cp.Point);
                ctx.LaneTExternalPoints.Add(ptExt);
            }

            // --- PARTE L (Paralelo) ---
            var criticalsL = GetCriticalPointsInRange(ctx.BaseCurve, ctx.DistL, startDist);
            
            foreach (var cp in criticalsL)
            {
                var ptExt = CalculateOffsetPoint(ctx.BaseCurve, cp, ctx.Parameters.Width, finalDirection);
                ctx.LaneLInternalPoints.Add(cp.Point);
                ctx.LaneLExternalPoints.Add(ptExt);
            }

            // 5. Atualiza Pontos de Controle do Contexto
            UpdateContextControlPoints(ctx);
        }

        // --- Helpers Internos ---

        private struct CriticalPoint
        {
            public Point3d Point;
            public double Distance;
            public double Parameter;
            public bool IsVertex;

            /// <summary>
            /// The point and the parameter are both evaluated from the same distance, so the offset
            /// helpers work on the curve at this exact spot.
            /// </summary>
            public CriticalPoint(Autodesk.AutoCAD.DatabaseServices.Curve curve, double dist, bool isVertex)
            {
                Distance = dist;
                Point = curve.GetPointAtDist(dist);
                Parameter = curve.GetParameterAtDistance(dist);
                IsVertex = isVertex;
            }
        }

        // CALCULADOR DE BISSETRIZ / NORMAL
        private Point3d CalculateOffsetPoint(Curve curve, CriticalPoint cp, double width, Vector3d reference)
        {
            // Near-zero widths return the curve point unchanged, which keeps the taper start
            // exactly on the curve.
            if (width < 0.001) return cp.Point;
            
            Vector3d dir;
            if (cp.IsVertex)
            {
                dir = GetBisectorAtParameter(curve, cp.Parameter, reference);
            }
            else
            {
                dir = GetNormalAtParameter(curve, cp.Parameter, reference);
            }

            return cp.Point + (dir * width);
        }

        /// <summary>
        /// The perpendiculars just before and just after the parameter are averaged and turned to
        /// the reference side. The result is then divided by the cosine of half the turn, so the
        /// offset stays Width from both neighbouring segments. At a 90° corner the cosine is 0.707,
        /// so width 3 moves the point 4.24 from the vertex. Turns sharp enough to bring the cosine
        /// to 0.1 or below are not scaled. If a derivative call throws, the plain normal is used
        /// instead.
        /// </summary>
        private Vector3d GetBisectorAtParameter(Curve curve, double param, Vector3d reference)
        {
            try
            {
                var n1 = curve.GetFirstDerivative(param - 0.0001).GetNormal();
                var n2 = curve.GetFirstDerivative(param + 0.0001).GetNormal();

                var p1 = new Vector3d(-n1.Y, n1.X, 0).GetNormal(); // Perp in
                var p2 = new Vector3d(-n2.Y, n2.X, 0).GetNormal(); // Perp out

                var sum = (p1 + p2).GetNormal();
                if (sum.DotProduct(reference) < 0) sum = sum.Negate();

                double dot = System.Math.Abs(p1.DotProduct(sum));
                if (dot > 0.1) sum = sum / dot; 
                
                return sum;
            }
            catch
            {
                return GetNormalAtParameter(curve, param, reference);
            }
        }

        private Vector3d GetNormalAtParameter(Curve curve, double param, Vector3d reference)
        {
            var deriv = curve.GetFirstDerivative(param);
            var n = new Vector3d(-deriv.Y, deriv.X, 0).GetNormal();
            // The normal is flipped onto the same side as the reference, so every offset lands on
            // one side of the curve.
            if (n.DotProduct(reference) < 0) n = n.Negate();
            return n;
        }

        /// <summary>
        /// Returns both range ends and every polyline vertex strictly inside the range, with a
        /// 0.001 margin. Points are ordered from startDist toward endDist, so T runs from DistT to
        /// DistL and L from DistL to StartDistance. A range shorter than 0.001 gives an empty list.
        /// Range ends are never marked as vertices, even when they fall on one.
        /// </summary>
        private List<CriticalPoint> GetCriticalPointsInRange(Curve curve, double startDist, double endDist)
        {
            var result = new List<CriticalPoint>();
            if (System.Math.Abs(startDist - endDist) < 0.001) return result;

            // O reparador BAÚ garantiu que toda polilinha de chegada tem 10 verts.
            // Desenhar as faixas "nele mesmo", sempre agrega pontos imutáveis.
            
            double minD = System.Math.Min(startDist, endDist);
            double maxD = System.Math.Max(startDist, endDist);

            result.Add(new CriticalPoint(curve, startDist, false));
            result.Add(new CriticalPoint(curve, endDist, false));

            if (curve is Polyline pl)
            {
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    // For a Polyline, vertex i sits at parameter i.
                    double d = curve.GetDistanceAtParameter(i);
                    if (d > minD + 0.001 && d < maxD - 0.001)
                        result.Add(new CriticalPoint(curve, d, true));
                }
            }

            if (startDist < endDist)
                return result.OrderBy(p => p.Distance).ToList();

            return result.OrderByDescending(p => p.Distance).ToList();
        }

        /// <summary>
        /// The first points are the far ends of each part: L's at DistL and T's at DistT. A
        /// non-empty range always yields at least 2 points, so a flag is false only when its range
        /// collapsed below 0.001.
        /// </summary>
        private void UpdateContextControlPoints(RampContext ctx)
        {
            // Atualiza PT e PT' (para compatibilidade e Pit)
            if (ctx.LaneLInternalPoints.Any())
            {
                ctx.PtLInner = ctx.LaneLInternalPoints.First();
                ctx.PtLOuter = ctx.LaneLExternalPoints.First();
            }
            if (ctx.LaneTInternalPoints.Any())
            {
                ctx.PtT = ctx.LaneTInternalPoints.First();
            }

            // Flags de Validade
            ctx.HasValidL = ctx.LaneLInternalPoints.Count >= 2;
            ctx.HasValidT = ctx.LaneTInternalPoints.Count >= 2;
        }
    }
}
