/*
 * Removes self-crossing loops ("bow ties") from the ramp's boundary point lists. The external
 * lists and the internal lists are each joined in T, L, pit order into one tagged path. Each path
 * is cleaned by cutting the loop out at every crossing and inserting the crossing point, then
 * split back into its lanes by tag. Crossings are found in XY only, and a crossing point takes the
 * average of the two segments' interpolated Z values. The base toe list is cleaned on its own.
 * Afterwards the toe's first point and EndInner/EndOuter are re-synced to the cleaned pit lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services.Interfaces;

namespace GeometryDesign.Services.Builders
{
    public class GeometrySanitizerService : IGeometrySanitizerService
    {
        /// <summary>
        /// The tag records which source list a point came from (1 T, 2 L, 3 pit, 4 toe), so a
        /// joined path can be split again after points are cut or inserted.
        /// </summary>
        private class TaggedPoint
        {
            public Point3d Point { get; set; }
            public int Tag { get; set; }
        }

        public void SanitizeRampGeometry(RampContext ctx)
        {
            // ================================================================
            // 1. UNIFICAÇÃO DO EIXO EXTERNO
            // Transformamos os agrupamentos externos em estradas lineares com Tags
            // ================================================================
            var externalPath = new List<TaggedPoint>();
            // A lane whose HasValid flag is false is left out of the joined path and also left
            // unchanged in the context.
            if (ctx.HasValidT && ctx.LaneTExternalPoints != null) 
                externalPath.AddRange(ctx.LaneTExternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 1 }));
                
            if (ctx.HasValidL && ctx.LaneLExternalPoints != null) 
                externalPath.AddRange(ctx.LaneLExternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 2 }));
                
            if (ctx.PitExternalPoints != null) 
                externalPath.AddRange(ctx.PitExternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 3 }));

            // With 3 or fewer joined points, nothing is cleaned and every list keeps its current
            // points.
            if (externalPath.Count > 3)
            {
                // A ÚNICA execução da varredura acontece na geometria preservada continuamente
                var cleanedExternalPath = RemoveBowTiesTagged(externalPath);
                
                // Devolução dos segmentos limpos na geometria do lado externo
                if (ctx.HasValidT) ctx.LaneTExternalPoints = ExtractSegment(cleanedExternalPath, 1);
                // If loop removal deleted every point with a tag, ExtractSegment returns an empty
                // list for that lane.
                if (ctx.HasValidL) ctx.LaneLExternalPoints = ExtractSegment(cleanedExternalPath, 2);
                ctx.PitExternalPoints = ExtractSegment(cleanedExternalPath, 3);
            }


            // ================================================================
            // 2. UNIFICAÇÃO DO EIXO INTERNO
            // ================================================================
            var internalPath = new List<TaggedPoint>();
            if (ctx.HasValidT && ctx.LaneTInternalPoints != null) 
                internalPath.AddRange(ctx.LaneTInternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 1 }));
                
            if (ctx.HasValidL && ctx.LaneLInternalPoints != null) 
                internalPath.AddRange(ctx.LaneLInternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 2 }));
                
            if (ctx.PitInternalPoints != null) 
                internalPath.AddRange(ctx.PitInternalPoints.Select(p => new TaggedPoint { Point = p, Tag = 3 }));

            if (internalPath.Count > 3)
            {
                var cleanedInternalPath = RemoveBowTiesTagged(internalPath);

                if (ctx.HasValidT) ctx.LaneTInternalPoints = ExtractSegment(cleanedInternalPath, 1);
                if (ctx.HasValidL) ctx.LaneLInternalPoints = ExtractSegment(cleanedInternalPath, 2);
                ctx.PitInternalPoints = ExtractSegment(cleanedInternalPath, 3);
            }

            // ================================================================
            // 3. RRE-HARMONIZAÇÃO DE RAIO DE BASE
            // Para evitar micro-recortes de saltos de radiais
            // ================================================================
            if (ctx.BaseToePoints != null && ctx.BaseToePoints.Count > 3)
            {
                // The toe is cleaned on its own path, so its crossings are checked only against
                // its own segments.
                var toeTagged = ctx.BaseToePoints.Select(p => new TaggedPoint { Point = p, Tag = 4 }).ToList();
                var cleanedToe = RemoveBowTiesTagged(toeTagged);
                ctx.BaseToePoints = cleanedToe.Select(p => p.Point).ToList();
            }

            // Adjustments to match EndInner and EndOuter precisely after bow-tie removal
            if (ctx.PitInternalPoints != null && ctx.PitInternalPoints.Count > 0 && ctx.BaseToePoints != null && ctx.BaseToePoints.Count > 0) 
                ctx.BaseToePoints[0] = ctx.PitInternalPoints[0];

            // EndInner and EndOuter are re-read from the cleaned pit lists, because the last pit
            // point may have moved or been replaced by a crossing point.
            if (ctx.PitInternalPoints != null && ctx.PitInternalPoints.Count > 0) 
                 ctx.EndInner = ctx.PitInternalPoints.Last();
            if (ctx.PitExternalPoints != null && ctx.PitExternalPoints.Count > 0) 
                 ctx.EndOuter = ctx.PitExternalPoints.Last();
        }

        /// <summary>
        /// Returns the first unbroken run of points carrying the tag, plus the point just before
        /// that run. Consecutive segments therefore share their boundary point. For points p0..p5
        /// tagged 1,1,2,2,3,3, tag 2 gives [p1,p2,p3], tag 3 gives [p3,p4,p5] and tag 1 gives
        /// [p0,p1]. Any later points with the same tag are ignored, and an absent tag gives an
        /// empty list.
        /// </summary>
        private List<Point3d> ExtractSegment(List<TaggedPoint> continuousPath, int tagToExtract)
        {
            var result = new List<Point3d>();
            bool started = false;

            for (int i = 0; i < continuousPath.Count; i++)
            {
                if (continuousPath[i].Tag == tagToExtract)
                {
                    // Transição do lane pro pit: capturamos o ponto de fronteira de quem termina
                    if (!started && i > 0) result.Add(continuousPath[i - 1].Point);
                    
                    result.Add(continuousPath[i].Point);
                    started = true;
                }
                else if (started)
                {
                    // Exaurimos o caminho na transição do Pit (Tag=3) para frente
                    // O ponto final do pit (cruzamento com parede) herda igualdade auto.
                    break; 
                }
            }
            return result;
        }

        /// <summary>
        /// Lists with fewer than 4 points come back as the same instance. Otherwise, near-duplicate
        /// consecutive points are dropped first. Then each incoming point's new segment is tested
        /// against the kept path, and every crossing cuts the path back before the point is
        /// appended.
        /// </summary>
        private List<TaggedPoint> RemoveBowTiesTagged(List<TaggedPoint> originalPoints)
        {
            if (originalPoints == null || originalPoints.Count < 4) return originalPoints;

            // 1. Filtro primário (Points consecutivos idênticos)
            var filteredPoints = new List<TaggedPoint> { originalPoints[0] };
            for (int i = 1; i < originalPoints.Count; i++)
            {
                // The distance is measured in XY, so points that differ only in Z still count as
                // duplicates.
                if (new Point2d(originalPoints[i].Point.X, originalPoints[i].Point.Y).GetDistanceTo(new Point2d(filteredPoints.Last().Point.X, filteredPoints.Last().Point.Y)) > 0.01)
                {
                    filteredPoints.Add(originalPoints[i]);
                }
            }

            // Fewer than 3 remaining points cannot form a crossing, so the filtered list is
            // returned as it is.
            if (filteredPoints.Count < 3) return filteredPoints;

            var cleanPoints = new List<TaggedPoint> { filteredPoints[0] };

            // 2. Marching Detector de Cruzamento Reverso derivado de List comum
            for (int i = 1; i < filteredPoints.Count; i++)
            {
                var nextPt = filteredPoints[i];
                bool Skip;

                do
                {
                    Skip = true;
                    if (cleanPoints.Count < 2) break;

                    var lastPt = cleanPoints.Last();

                    // The segment ending at lastPt shares an endpoint with the new segment and is
                    // skipped. With 5 kept points c0..c4, k runs 0..2 and tests c0c1, c1c2 and
                    // c2c3.
                    for (int k = 0; k < cleanPoints.Count - 2; k++)
                    {
                        var A = cleanPoints[k];
                        var B = cleanPoints[k+1];

                        if (SegmentsCross(A.Point, B.Point, lastPt.Point, nextPt.Point, out Point2d intersectPt))
                        {
                            double zInter1 = InterpolateZ(A.Point, B.Point, intersectPt);
                            double zInter2 = InterpolateZ(lastPt.Point, nextPt.Point, intersectPt);
                            var mergedPt = new Point3d(intersectPt.X, intersectPt.Y, (zInter1 + zInter2) / 2.0);
                            
                            // Preserva o segmento atribuindo a Tag do que está rompendo aqui
                            var taggedMerged = new TaggedPoint { Point = mergedPt, Tag = nextPt.Tag };
                            
                            // Everything after A is dropped, which removes the loop. With kept
                            // points c0..c5 and a crossing at k=1, c0 and c1 remain, and the
                            // crossing point is added after them.
                            cleanPoints.RemoveRange(k + 1, cleanPoints.Count - (k + 1));
                            cleanPoints.Add(taggedMerged);
                            // The crossing point becomes the new lastPt, so the loop runs again,
                            // because the shortened segment to nextPt may cross an even earlier
                            // segment.
                            Skip = false; 
                            break;
                        }
                    }
                } while (!Skip);

                cleanPoints.Add(nextPt);
            }

            return cleanPoints;
        }

        /// <summary>
        /// Segments whose bounding boxes are disjoint are rejected first. Only proper crossings
        /// count: touching or collinear cases, where any orientation is 0, return false. The
        /// intersection solves the two line equations A·x + B·y = C by Cramer's rule, and a
        /// determinant near zero (parallel lines) also gives false.
        /// </summary>
        private bool SegmentsCross(Point3d A, Point3d B, Point3d C, Point3d D, out Point2d intersection)
        {
            intersection = Point2d.Origin;
            var p1 = new Point2d(A.X, A.Y);
            var p2 = new Point2d(B.X, B.Y);
            var p3 = new Point2d(C.X, C.Y);
            var p4 = new Point2d(D.X, D.Y);

            if (Math.Max(p1.X, p2.X) < Math.Min(p3.X, p4.X) || Math.Min(p1.X, p2.X) > Math.Max(p3.X, p4.X) || Math.Max(p1.Y, p2.Y) < Math.Min(p3.Y, p4.Y) || Math.Min(p1.Y, p2.Y) > Math.Max(p3.Y, p4.Y))
                return false;

            int o1 = Orientation(p1, p2, p3);
            int o2 = Orientation(p1, p2, p4);
            int o3 = Orientation(p3, p4, p1);
            int o4 = Orientation(p3, p4, p2);

            if (o1 != o2 && o3 != o4 && o1 != 0 && o2 != 0 && o3 != 0 && o4 != 0)
            {
                double A1 = p2.Y - p1.Y;
                double B1 = p1.X - p2.X;
                double C1 = A1 * p1.X + B1 * p1.Y;

                double A2 = p4.Y - p3.Y;
                double B2 = p3.X - p4.X;
                double C2 = A2 * p3.X + B2 * p3.Y;

                double det = A1 * B2 - A2 * B1;

                if (Math.Abs(det) > 1e-10)
                {
                    intersection = new Point2d((B2 * C1 - B1 * C2) / det, (A1 * C2 - A2 * C1) / det);
                    return true;
                }
            }
            return false;
        }

        private int Orientation(Point2d p, Point2d q, Point2d r)
        {
            // The sign of the cross product gives the turn from pq to qr. 1 and 2 stand for the
            // two turn directions, and 0 means collinear within 1e-6.
            double val = (q.Y - p.Y) * (r.X - q.X) - (q.X - p.X) * (r.Y - q.Y);
            if (Math.Abs(val) < 1e-6) return 0; 
            return (val > 0) ? 1 : 2; 
        }

        /// <summary>
        /// Interpolates linearly by XY distance along the segment. With a start Z of 10, an end Z
        /// of 20, length 8 and the crossing 2 from the start, the result is 12.5.
        /// </summary>
        private double InterpolateZ(Point3d pStart, Point3d pEnd, Point2d ptIntersec)
        {
            var start2d = new Point2d(pStart.X, pStart.Y);
            var end2d = new Point2d(pEnd.X, pEnd.Y);

            double totalDist = start2d.GetDistanceTo(end2d);
            
            // Proteção para segmento de comprimento zero
            if (totalDist < 1e-6) return pStart.Z; 

            double partialDist = start2d.GetDistanceTo(ptIntersec);
            double ratio = partialDist / totalDist;

            return pStart.Z + (pEnd.Z - pStart.Z) * ratio;
        }
    }
}
