using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Gerador da geometria para o Símbolo Seta de Indicação de Movimento do Tipo Retorno à Esquerda.
    /// Baseado na tabela de dimensões padrão.
    /// </summary>
    public class LeftReturnArrowGenerator
    {
        private readonly LeftReturnArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public LeftReturnArrowGenerator(LeftReturnArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Gera a lista de 13 vértices do polígono externo da Seta Retorno Esquerda.
        /// </summary>
        public List<Point2d> Generate()
        {
            // Every X is measured from cornerX = 2J+F, which mirrors the right return arrow about
            // x=J+F/2. The Y values match that arrow vertex for vertex.
            var pts = new List<Point2d>();

            // q is half the stem width. For example, E=0.3 gives q=0.15.
            double q = _p.E * 0.5;
            double cornerX = 2.0 * _p.J + _p.F;

            // Sequência de 13 vértices:
            // Y correspondente (esquerda):  C+D+G+H -> C+D+G+H+I -> C+D+G+H -> C -> C -> 0 -> C -> C -> C+D
            pts.Add(new Point2d(cornerX - 0.000, _p.C + _p.D + _p.G + _p.H + 0.000));
            pts.Add(new Point2d(cornerX - _p.J, _p.C + _p.D + _p.G + _p.H + _p.I));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J + 0.000), _p.C + _p.D + _p.G + _p.H + 0.000));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J + 0.000), _p.C + 0.000 + 0.000));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J + _p.F), _p.C + 0.000 + 0.000));
            // This is the return tip at y=0. With J=1, F=0.2, E=0.3 and q=0.15, x = 2.2 - 1.85 =
            // 0.35.
            pts.Add(new Point2d(cornerX - (2.0 * _p.J - q), 0.000 + 0.000));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J - _p.E - _p.F), _p.C + 0.000 + 0.000));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J - _p.E), _p.C + 0.000 + 0.000));
            pts.Add(new Point2d(cornerX - (2.0 * _p.J - _p.E), _p.C + _p.D + 0.000));

            // Volta pelo canto inferior direito e fecha na base
            pts.Add(new Point2d(cornerX - _p.J, _p.C + _p.D + _p.G + 0.000));
            pts.Add(new Point2d(cornerX - _p.E, _p.C + _p.D + 0.000));
            pts.Add(new Point2d(cornerX - _p.E, 0.000 + 0.000));
            // The last vertex is the base corner at (cornerX, 0), and the shape starts at the top
            // of the same leg. The caller closes the loop between them.
            pts.Add(new Point2d(cornerX - 0.000, 0.000 + 0.000));

            return pts;
        }
    }
}
