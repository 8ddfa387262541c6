using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Resultado da geração geométrica da seta.
    /// </summary>
    public class GeometryResult
    {
        /// <summary>
        /// The list starts empty, never null, so callers can add to it or loop over it without a
        /// check.
        /// </summary>
        public List<Point2d> Vertices { get; set; } = new List<Point2d>();
    }

    /// <summary>
    /// Gerador da geometria para a Seta de Indicação de Movimento do Tipo Direita.
    /// </summary>
    public class RightTurnArrowGenerator
    {
        /// <summary>
        /// This mirrors the left turn arrow. The head lies on +X and the stem on -X, between x = -E
        /// and 0.
        /// </summary>
        private readonly RightTurnArrowParameters _p;

        /// <summary>
        /// Construtor com parâmetros específicos.
        /// </summary>
        public RightTurnArrowGenerator(RightTurnArrowParameters p)
        {
            _p = p;
        }

        /// <summary>
        /// Returns 9 open vertices from (0,0) to (-E, 0); the caller closes them into a polygon.
        /// </summary>
        public GeometryResult Generate()
        {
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
            double x2 = 0.0; // coincide com ponto de inserção
            double x_1 = _p.F;
            double x_2 = _p.F + _p.G;
            double x8 = x2 - _p.E; // Negativo do eixo

            res.Vertices.Add(new Point2d(x2, y1)); // 1
            res.Vertices.Add(new Point2d(x2, y2)); // 2
            res.Vertices.Add(new Point2d(x_1, y3)); // 3
            res.Vertices.Add(new Point2d(x_1, y2)); // 4
            // Vertex 5 is the tip of the head at (F+G, D+N).
            res.Vertices.Add(new Point2d(x_2, y4)); // 5
            res.Vertices.Add(new Point2d(x_1, y6)); // 6
            res.Vertices.Add(new Point2d(x_1, y5)); // 7
            res.Vertices.Add(new Point2d(x8, y7)); // 8
            res.Vertices.Add(new Point2d(x8, y1)); // 9

            return res;
        }
    }
}
