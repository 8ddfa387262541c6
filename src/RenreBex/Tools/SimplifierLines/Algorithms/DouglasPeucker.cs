using System;
using System.Collections.Generic;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SimplifierLines.Models;

namespace RenreBex.Tools.SimplifierLines.Algorithms
{
    /// <summary>
    /// Implementação matemática do algoritmo Ramer-Douglas-Peucker para simplificação de polilinhas.
    /// </summary>
    public static class DouglasPeucker
    {
        /// <summary>
        /// Simplifica uma lista de pontos usando o algoritmo Douglas-Peucker.
        /// </summary>
        /// <param name="points">Lista de pontos original.</param>
        /// <param name="tolerance">Tolerância de desvio (distância perpendicular máxima).</param>
        /// <returns>Lista de pontos simplificados.</returns>
        public static List<MivavanPoint> Simplify(List<MivavanPoint> points, double tolerance)
        {
            // Fewer than three points leave nothing to remove, so the input comes back unchanged;
            // a null input yields an empty list instead of null.
            Logger.Info($"Iniciando Douglas-Peucker. Pontos de entrada: {points?.Count ?? 0}, Tolerância: {tolerance}");

            if (points == null || points.Count < 3)
            {
                Logger.Warning("Douglas-Peucker abortado: Pontos insuficientes para simplificação.");
                return points ?? new List<MivavanPoint>();
            }

            int startIndex = 0;
            int endIndex = points.Count - 1;
            // The first and last indices are always kept, whatever the tolerance.
            List<int> pointIndexsToKeep = new List<int> { startIndex, endIndex };

            // Lida com a ocorrência de início e fim exatamente coincidentes na chamada da recursão
            while (points[startIndex].DistanceTo(points[endIndex]) == 0 && endIndex > 0)
            {
                // When the last points coincide with the first, the search end moves back so the
                // chord has length; the original last index stays in the keep list, so a closed
                // ring keeps its closing point, and the shifted end is kept below with its corner.
                endIndex--;
            }
            if (!pointIndexsToKeep.Contains(endIndex)) pointIndexsToKeep.Add(endIndex);

            try
            {
                DouglasPeuckerReduction(points, startIndex, endIndex, tolerance, ref pointIndexsToKeep);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro matemático durante a redução recursiva do Douglas-Peucker.", ex);
                // On any failure the original list is returned, so callers always receive usable
                // geometry.
                return points;
            }

            // Ordena os índices para montar novamente os segmentos de polilinha corretamente
            pointIndexsToKeep.Sort();
            List<MivavanPoint> simplifiedPoints = new List<MivavanPoint>();

            foreach (int index in pointIndexsToKeep)
            {
                simplifiedPoints.Add(points[index]);
            }

            Logger.Info($"Douglas-Peucker finalizado. Pontos de saída: {simplifiedPoints.Count}");
            return simplifiedPoints;
        }

        private static void DouglasPeuckerReduction(List<MivavanPoint> points, int firstPoint, int lastPoint, double tolerance, ref List<int> pointIndexsToKeep)
        {
            double maxDistance = 0;
            // Zero means no split point was found, since a split index is always strictly between
            // the ends.
            int indexFarthest = 0;

            // Encontrar o ponto mais distante da linha formada por (firstPoint e lastPoint)
            for (int i = firstPoint + 1; i < lastPoint; i++)
            {
                // A point exactly at the tolerance distance is dropped, because only distances
                // strictly above it split the span.
                double distance = PerpendicularDistance(points[firstPoint], points[lastPoint], points[i]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = i;
                }
            }

            // Se a distância máxima encontrada extrapola a tolerância pedida, subdivide o trajeto
            if (maxDistance > tolerance && indexFarthest != 0)
            {
                pointIndexsToKeep.Add(indexFarthest);
                // The split point closes one half and opens the other, so both recursions share it
                // without adding it twice.
                DouglasPeuckerReduction(points, firstPoint, indexFarthest, tolerance, ref pointIndexsToKeep);
                DouglasPeuckerReduction(points, indexFarthest, lastPoint, tolerance, ref pointIndexsToKeep);
            }
        }

        /// <summary>
        /// Calcula a distância perpendicular de um ponto a um segmento de reta 3D.
        /// </summary>
        private static double PerpendicularDistance(MivavanPoint pt1, MivavanPoint pt2, MivavanPoint pt)
        {
            // Distance is measured to the infinite line through pt1 and pt2, not clamped to the
            // segment.
            double p21x = pt2.X - pt1.X;
            double p21y = pt2.Y - pt1.Y;
            double p21z = pt2.Z - pt1.Z;

            double lengthSquared = (p21x * p21x) + (p21y * p21y) + (p21z * p21z);

            if (lengthSquared == 0)
            {
                // Coincident ends have no direction, so plain point distance is used instead.
                return pt.DistanceTo(pt1);
            }

            double pt1x = pt.X - pt1.X;
            double pt1y = pt.Y - pt1.Y;
            double pt1z = pt.Z - pt1.Z;

            // Produto vetorial para calcular o afastamento perpendicular as retas e segmentos espaciais 3D
            double cx = p21y * pt1z - (p21z * pt1y);
            double cy = p21z * pt1x - (p21x * pt1z);
            double cz = p21x * pt1y - (p21y * pt1x);

            double numerator = Math.Sqrt((cx * cx) + (cy * cy) + (cz * cz));

            // |AB x AP| / |AB| is the distance to the line; for A(0,0,0), B(4,0,0), P(2,3,0) the
            // cross product has length 12 and the result is 12 / 4 = 3.
            return numerator / Math.Sqrt(lengthSquared);
        }
    }
}
