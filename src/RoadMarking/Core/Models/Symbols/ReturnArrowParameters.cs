namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Dimensões (m) das Setas de Indicação de Movimento do Tipo Retorno à Direita e à Esquerda, pelas
    /// letras da tabela de dimensões: pernas de largura E a J uma da outra (laço de 2J), cabeça de
    /// comprimento C com abas F além da perna de retorno, pernas até C+D, arco interno subindo G e
    /// externo de C+D+G+H subindo I.
    /// Model1 é a seta de 5,00 m; Model2, a de 7,50 m, nas mesmas proporções.
    /// </summary>
    public abstract class ReturnArrowParameters
    {
        public double C { get; set; }
        public double D { get; set; }
        public double E { get; set; }
        public double F { get; set; }
        public double G { get; set; }
        public double H { get; set; }
        public double I { get; set; }
        public double J { get; set; }

        /// <summary>As medidas da seta de 5,00 m vezes a escala (1,5 dá a de 7,50 m).</summary>
        protected static T Sized<T>(double scale) where T : ReturnArrowParameters, new() => new T
        {
            C = 1.20 * scale, D = 3.05 * scale, E = 0.30 * scale, F = 0.20 * scale,
            G = 0.30 * scale, H = 0.15 * scale, I = 0.30 * scale, J = 1.00 * scale
        };
    }

    public class RightReturnArrowParameters : ReturnArrowParameters
    {
        public static RightReturnArrowParameters Model1() => Sized<RightReturnArrowParameters>(1.0);
        public static RightReturnArrowParameters Model2() => Sized<RightReturnArrowParameters>(1.5);
    }

    public class LeftReturnArrowParameters : ReturnArrowParameters
    {
        public static LeftReturnArrowParameters Model1() => Sized<LeftReturnArrowParameters>(1.0);
        public static LeftReturnArrowParameters Model2() => Sized<LeftReturnArrowParameters>(1.5);
    }
}
