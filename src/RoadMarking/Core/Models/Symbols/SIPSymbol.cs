using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Estrutura para o Símbolo de Indicação de Ponto (Setas de Aproximação de Interseções).
    /// </summary>
    public class SIPSymbol
    {
        /// <summary>
        /// All four sizes are in local units before scaling. They are assigned only through
        /// SetParameters, so its checks always hold.
        /// </summary>
        private double _a; // Height of the triangle
        private double _b; // Base width of the triangle
        private double _c; // Thickness of the triangle sides
        private double _d; // Recuo of the inner triangle (gap from the outer base)
        
        /// <summary>
        /// Rotação do símbolo em radianos.
        /// </summary>
        public double Rotation { get; set; } = 0.0;

        /// <summary>
        /// Ponto de inserção (centro da base do triângulo externo).
        /// </summary>
        public Point2d Position { get; set; } = Point2d.Origin;

        /// <summary>
        /// Fator de escala global.
        /// </summary>
        public double ScaleFactor { get; private set; } = 1.0;

        public SIPSymbol()
        {
            // Defaults: a = 3.6m, b = 1.2m, c = 0.2m, d = 0.55m
            SetParameters(3.6, 1.2, 0.2, 0.55);
        }

        public SIPSymbol(double a, double b, double c, double d)
        {
            SetParameters(a, b, c, d);
        }

        public void SetParameters(double a, double b, double c, double d)
        {
            // The checks run before any field is assigned, so a rejected call leaves the earlier
            // values intact. d is not tested for a lower bound.
            if (a <= 0) throw new ArgumentException("A altura 'a' deve ser maior que zero.");
            if (b <= 0) throw new ArgumentException("A largura 'b' deve ser maior que zero.");
            if (c <= 0) throw new ArgumentException("A espessura 'c' deve ser maior que zero.");
            // b > 2c keeps room between the side bands; b=1.2 and c=0.2 pass, since 1.2 > 0.4.
            if (b <= 2 * c) throw new ArgumentException("A largura 'b' deve ser maior que o dobro da espessura 'c' (b > 2*c).");
            // The inner triangle starts at y=d, so d has to lie below the apex at a.
            if (a <= d) throw new ArgumentException("A altura 'a' deve ser maior que o recuo 'd' (a > d).");

            _a = a;
            _b = b;
            _c = c;
            _d = d;
        }

        public void Scale(double factor)
        {
            // Only the factor is stored. It is applied when points are generated, so the internal
            // sizes stay unscaled.
            if (factor <= 0) throw new ArgumentException("A escala deve ser maior que zero.");
            ScaleFactor = factor;
        }

        /// <summary>
        /// Three vertices: both base corners and the apex. The insertion point is the centre of the
        /// base.
        /// </summary>
        public List<Point2d> GenerateOuterGeometry()
        {
            var pts = new List<Point2d>
            {
                new Point2d(-_b / 2.0, 0.0),
                new Point2d(_b / 2.0, 0.0),
                new Point2d(0.0, _a)
            };
            return TransformPoints(pts);
        }

        public List<Point2d> GenerateInnerGeometry()
        {
            // Slant length of the outer triangle's sides
            double l = Math.Sqrt((_b / 2.0) * (_b / 2.0) + (_a * _a));
            
            // w is the width of the inner triangle's base segment
            double w = (_b * (_a - _d) - 2.0 * l * _c) / (2.0 * _a);
            // h is the height of the inner triangle
            double h = _a - 2.0 * l * _c / _b;

            // Thick sides can give a negative w or put h below d. These clamps collapse the inner
            // triangle instead of letting it turn inside out.
            if (w < 0) w = 0;
            if (h < _d) h = _d;

            var pts = new List<Point2d>
            {
                new Point2d(-w, _d),
                new Point2d(w, _d),
                new Point2d(0.0, h)
            };
            return TransformPoints(pts);
        }

        /// <summary>
        /// Gera as geometrias em Trapézio baseadas no modelo "Ponteira Cheia".
        /// Cada Trapézio é formado por um lado do Triângulo Externo e o lado correspondente do Triângulo Interno.
        /// </summary>
        public List<List<Point2d>> GenerateTrapezoids()
        {
            Point2d b1 = new Point2d(-_b / 2.0, 0.0); // Base left
            Point2d b2 = new Point2d(_b / 2.0, 0.0);  // Base right
            Point2d apex = new Point2d(0.0, _a);      // Apex point

            // Inner triangle properties
            double l = Math.Sqrt((_b / 2.0) * (_b / 2.0) + (_a * _a));
            double innerW = (_b * (_a - _d) - 2.0 * l * _c) / (2.0 * _a);
            double innerH = _a - 2.0 * l * _c / _b;

            if (innerW < 0) innerW = 0;
            if (innerH < _d) innerH = _d;

            Point2d pLeft = new Point2d(-innerW, _d);
            Point2d pRight = new Point2d(innerW, _d);
            Point2d pApex = new Point2d(0.0, innerH);

            // Trapezoid 1 (Base Outer Line -> Base Inner Line)
            // B1 -> B2 -> PRight -> PLeft
            var trap1 = new List<Point2d> { b1, b2, pRight, pLeft };

            // Trapezoid 2 (Right Outer Line -> Right Inner Line)
            // B2 -> Apex -> PApex -> PRight
            var trap2 = new List<Point2d> { b2, apex, pApex, pRight };

            // Trapezoid 3 (Left Outer Line -> Left Inner Line)
            // Apex -> B1 -> PLeft -> PApex
            var trap3 = new List<Point2d> { apex, b1, pLeft, pApex };

            return new List<List<Point2d>>
            {
                TransformPoints(trap1),
                TransformPoints(trap2),
                TransformPoints(trap3)
            };
        }

        /// <summary>
        /// The box comes from the transformed outer triangle, so it already includes scale,
        /// rotation and position.
        /// </summary>
        public Autodesk.AutoCAD.DatabaseServices.Extents2d GetBoundingBox()
        {
            var outer = GenerateOuterGeometry();
            // The outer triangle always has 3 points, so this early return never runs.
            if (outer.Count == 0) return new Autodesk.AutoCAD.DatabaseServices.Extents2d();

            double minX = outer[0].X, minY = outer[0].Y;
            double maxX = outer[0].X, maxY = outer[0].Y;

            foreach (var p in outer)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }

            return new Autodesk.AutoCAD.DatabaseServices.Extents2d(
                new Point2d(minX, minY),
                new Point2d(maxX, maxY));
        }

        /// <summary>
        /// The order is scale, then rotate about the local origin, then translate. Rotating after
        /// translating would swing the symbol around the drawing origin.
        /// </summary>
        private List<Point2d> TransformPoints(List<Point2d> points)
        {
            var transformed = new List<Point2d>();

            foreach (var p in points)
            {
                // 1. Apply Scale
                double x = p.X * ScaleFactor;
                double y = p.Y * ScaleFactor;

                // 2. Apply Rotation
                double cos = Math.Cos(Rotation);
                double sin = Math.Sin(Rotation);
                double rx = x * cos - y * sin;
                double ry = x * sin + y * cos;

                // 3. Apply Position
                double tx = rx + Position.X;
                double ty = ry + Position.Y;

                transformed.Add(new Point2d(tx, ty));
            }

            return transformed;
        }
    }
}
