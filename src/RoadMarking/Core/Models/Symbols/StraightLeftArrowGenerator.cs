using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Gerador da geometria para o Símbolo Seta de Indicação de Movimento do Tipo Reto ou Esquerda.
    /// Baseado na tabela de dimensões padrão.
    /// </summary>
    public class StraightLeftArrowGenerator
    {
        private readonly StraightLeftArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public StraightLeftArrowGenerator(StraightLeftArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Gera a lista de 14 vértices do polígono externo da Seta Reto ou Esquerda.
        /// O ponto de inserção corresponde ao ponto E1 (canto inferior esquerdo horizontal).
        /// </summary>
        public List<Point2d> Generate()
        {
            // Vertices run clockwise from the insertion point (0,0). Points 2 to 7 form the left
            // branch head and points 9 to 13 form the straight head.
            var pts = new List<Point2d>();

            // Cordas Y (altura relativa à base baseada na tabela)
            double y1 = 0.0;
            double y2 = _p.D;
            double y3 = _p.D + _p.L;
            double y4 = _p.D + _p.N;
            double y5 = _p.D + _p.L + _p.K;
            double y6 = _p.D + _p.L + _p.K + _p.J;
            double y7 = _p.D + _p.H;
            double y8 = _p.D + _p.H + _p.I;
            // ym = A is the tip of the straight arrow and should exceed y8 = D+H+I, or the tip
            // folds inward.
            double ym = _p.A;

            // Abscissas X (distância em planta relativa à largura máxima app=0)
            double x1 = 0.0;
            // xc centres the straight tip over the stem. Q is the half-width of the notch on each
            // side of the tip, so E=0.3 and Q=0.1 give x = 0.05 and x = 0.25.
            double xc = _p.E / 2.0;
            double x2 = _p.E;
            double xq_offset = _p.Q;

            pts.Add(new Point2d(x1, y1)); // 1
            pts.Add(new Point2d(x1, y2)); // 2
            pts.Add(new Point2d(-_p.F, y3)); // 3
            pts.Add(new Point2d(-_p.F, y2)); // 4
            // Point 5 is the tip of the branch head at x = -(F+G).
            pts.Add(new Point2d(-(_p.F + _p.G), y4)); // 5
            pts.Add(new Point2d(-_p.F, y6)); // 6
            pts.Add(new Point2d(-_p.F, y5)); // 7
            pts.Add(new Point2d(x1, y7)); // 8
            pts.Add(new Point2d(x1, y8)); // 9
            pts.Add(new Point2d(xc - xq_offset, y8)); // 10
            pts.Add(new Point2d(xc, ym)); // 11
            pts.Add(new Point2d(xc + xq_offset, y8)); // 12
            pts.Add(new Point2d(x2, y8)); // 13
            pts.Add(new Point2d(x2, y1)); // 14

            return pts;
        }
    }
}
