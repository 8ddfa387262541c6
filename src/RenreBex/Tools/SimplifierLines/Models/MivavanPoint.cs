/*
 * A curve vertex with 3D coordinates and a bulge value, passed between the curve adapters and the
 * simplifier. DistanceTo gives the straight-line distance between two vertices.
 */
using System;

namespace RenreBex.Tools.SimplifierLines.Models
{
    public class MivavanPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Bulge { get; set; }

        public MivavanPoint(double x, double y, double z = 0, double bulge = 0)
        {
            X = x;
            Y = y;
            Z = z;
            Bulge = bulge;
        }

        // Método auxiliar para calcular distância entre pontos
        public double DistanceTo(MivavanPoint other)
        {
            // Bulge plays no part here. For example, from (0,0,0) to (3,4,0) the result is 5.
            return Math.Sqrt(Math.Pow(other.X - this.X, 2) + Math.Pow(other.Y - this.Y, 2) + Math.Pow(other.Z - this.Z, 2));
        }
    }
}
