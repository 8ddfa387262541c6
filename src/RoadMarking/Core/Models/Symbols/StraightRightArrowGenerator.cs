using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Gerador da geometria para o Símbolo Seta de Indicação de Movimento do Tipo Reto ou Direita.
    /// Baseado na tabela de dimensões padrão.
    /// </summary>
    public class StraightRightArrowGenerator
    {
        private readonly StraightRightArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public StraightRightArrowGenerator(StraightRightArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Gera a lista de 14 vértices do polígono externo da Seta Reto ou Direita.
        /// O ponto de inserção corresponde ao ponto E1 (canto inferior esquerdo horizontal).
        /// </summary>
        public List<Point2d> Generate()
        {
            // This mirrors the straight-left arrow across the stem. Its branch head lies on +X,
            // beyond x=E, and its vertex order is reversed so the winding stays consistent.
            var pts = new List<Point2d>();

            double xc = _p.E / 2.0;
            double xq_offset = _p.Q;

            pts.Add(new Point2d(0.0, 0.0));
            pts.Add(new Point2d(_p.E, 0.0));
            pts.Add(new Point2d(_p.E, _p.D));
            pts.Add(new Point2d(_p.E + _p.F, _p.D + _p.L));
            pts.Add(new Point2d(_p.E + _p.F, _p.D));
            // Point 6 is the tip of the branch head at x = E+F+G and y = D+N.
            pts.Add(new Point2d(_p.E + _p.F + _p.G, _p.D + _p.N));
            pts.Add(new Point2d(_p.E + _p.F, _p.D + _p.L + _p.K + _p.J));
            pts.Add(new Point2d(_p.E + _p.F, _p.D + _p.L + _p.K));
            pts.Add(new Point2d(_p.E, _p.D + _p.H));
            pts.Add(new Point2d(_p.E, _p.D + _p.H + _p.I));
            pts.Add(new Point2d(xc + xq_offset, _p.D + _p.H + _p.I));
            // The straight tip lies at (E/2, A), between the notch points xc±Q.
            pts.Add(new Point2d(xc, _p.A));
            pts.Add(new Point2d(xc - xq_offset, _p.D + _p.H + _p.I));
            pts.Add(new Point2d(0.0, _p.D + _p.H + _p.I));

            return pts;
        }
    }
}
