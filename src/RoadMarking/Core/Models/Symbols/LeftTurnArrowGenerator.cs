using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Gerador da geometria para o Símbolo Seta de Indicação de Movimento do Tipo Esquerda.
    /// Baseado na tabela de dimensões padrão.
    /// </summary>
    public class LeftTurnArrowGenerator
    {
        private readonly LeftTurnArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public LeftTurnArrowGenerator(LeftTurnArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Gera a lista de pontos (9 vértices) do polígono externo da Seta Esquerda.
        /// O ponto de inserção corresponde à origem (X=0, Y=0).
        /// </summary>
        public GeometryResult Generate()
        {
            // Vertices run in drawing order and the last joins back to the first when closed, so
            // swapping two entries crosses the outline.
            var res = new GeometryResult();

            // Cordas Y (altura relativa ao ponto de inserção X=0, Y=0)
            double y1 = 0.0;
            double y2 = _p.D;
            double y3 = _p.D + _p.L;
            double y4 = _p.D + _p.N;
            double y5 = _p.D + _p.L + _p.K;
            double y6 = _p.A;
            double y7 = _p.D + _p.H;

            // Abscissas X (distância em planta relativa à largura app=0)
            double x1 = 0.0;
            // The stem runs from x=0 to x=E, and the head lies on the negative side, reaching out
            // F to the shaft edge and F+G to the tip.
            double x2 = _p.E;
            double x3 = -_p.F;
            double x4 = -(_p.F + _p.G);

            res.Vertices.Add(new Point2d(x1, y1)); // 1
            res.Vertices.Add(new Point2d(x2, y1)); // 2
            res.Vertices.Add(new Point2d(x2, y7)); // 3
            // Vertices 4 to 8 trace the head. Vertex 6 at (-(F+G), D+N) is its tip, and vertices 7
            // and 8 return to the stem at y=D.
            res.Vertices.Add(new Point2d(x3, y5)); // 4
            res.Vertices.Add(new Point2d(x3, y6)); // 5
            res.Vertices.Add(new Point2d(x4, y4)); // 6
            res.Vertices.Add(new Point2d(x3, y2)); // 7
            res.Vertices.Add(new Point2d(x3, y3)); // 8
            // The shape ends at (0, D) without repeating (0, 0); whoever draws it must close the
            // polyline.
            res.Vertices.Add(new Point2d(x1, y2)); // 9

            return res;
        }
    }
}
