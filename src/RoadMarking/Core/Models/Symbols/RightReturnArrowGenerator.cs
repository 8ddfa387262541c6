using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Gerador da geometria para o Símbolo Seta de Indicação de Movimento do Tipo Retorno à Direita.
    /// Baseado na tabela de dimensões padrão.
    /// </summary>
    public class RightReturnArrowGenerator
    {
        private readonly RightReturnArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public RightReturnArrowGenerator(RightReturnArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Gera a lista de 13 vértices do polígono externo da Seta Retorno Direita.
        /// </summary>
        public List<Point2d> Generate()
        {
            var pts = new List<Point2d>();

            // q is half of E and sets the tip X at 2J-q, so the tip leans back by half a stem
            // width.
            double q = _p.E * 0.5;

            // The outline runs up the leg that starts at x=0 to y=C+D, into the inner arc apex (J,
            // C+D+G), and down the return leg. It then follows the head and comes back over the
            // outer arc apex (J, ...+I).
            pts.Add(new Point2d(0.000, 0.000));
            pts.Add(new Point2d(_p.E, 0.000));
            pts.Add(new Point2d(_p.E, _p.C + _p.D));
            pts.Add(new Point2d(_p.J, _p.C + _p.D + _p.G));
            pts.Add(new Point2d(2.0 * _p.J - _p.E, _p.C + _p.D));
            pts.Add(new Point2d(2.0 * _p.J - _p.E, _p.C));
            pts.Add(new Point2d(2.0 * _p.J - _p.E - _p.F, _p.C));
            // With J=1 and E=0.3, the tip lies at x=1.85, y=0, below the base line y=C of the head
            // wings.
            pts.Add(new Point2d(2.0 * _p.J - q, 0.000));
            pts.Add(new Point2d(2.0 * _p.J + _p.F, _p.C));
            pts.Add(new Point2d(2.0 * _p.J, _p.C));
            pts.Add(new Point2d(2.0 * _p.J, _p.C + _p.D + _p.G + _p.H));
            pts.Add(new Point2d(_p.J, _p.C + _p.D + _p.G + _p.H + _p.I));
            pts.Add(new Point2d(0.000, _p.C + _p.D + _p.G + _p.H));

            return pts;
        }
    }
}
