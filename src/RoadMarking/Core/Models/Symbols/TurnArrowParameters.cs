namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Dimensões (m) das Setas de Indicação de Movimento do Tipo Direita e Esquerda, pelas letras da
    /// tabela de dimensões: haste de largura E e altura D (D+H do lado do ramo), ramo de largura K a
    /// partir de D+L, cabeça a F da haste com profundidade G, de D até A, e ponta em D+N.
    /// Model1 é a seta de 5,00 m; Model2, a de 7,50 m, nas mesmas proporções.
    /// </summary>
    public abstract class TurnArrowParameters
    {
        public double A { get; set; }
        public double D { get; set; }
        public double E { get; set; }
        public double F { get; set; }
        public double G { get; set; }
        public double H { get; set; }
        public double K { get; set; }
        public double L { get; set; }
        public double N { get; set; }

        /// <summary>As medidas da seta de 5,00 m vezes a escala (1,5 dá a de 7,50 m).</summary>
        protected static T Sized<T>(double scale) where T : TurnArrowParameters, new() => new T
        {
            A = 5.00 * scale, D = 4.00 * scale, E = 0.30 * scale, F = 0.20 * scale, G = 0.60 * scale,
            H = 0.65 * scale, K = 0.30 * scale, L = 0.35 * scale, N = 0.50 * scale
        };
    }

    public class RightTurnArrowParameters : TurnArrowParameters
    {
        public static RightTurnArrowParameters Model1() => Sized<RightTurnArrowParameters>(1.0);
        public static RightTurnArrowParameters Model2() => Sized<RightTurnArrowParameters>(1.5);
    }

    public class LeftTurnArrowParameters : TurnArrowParameters
    {
        public static LeftTurnArrowParameters Model1() => Sized<LeftTurnArrowParameters>(1.0);
        public static LeftTurnArrowParameters Model2() => Sized<LeftTurnArrowParameters>(1.5);
    }
}
