namespace RoadMarking.Core.Models.Symbols
{
    /// <summary>
    /// Dimensões (m) das Setas de Indicação de Movimento do Tipo Reto ou Direita e Reto ou Esquerda,
    /// pelas letras da tabela de dimensões: haste de largura E; ramo de largura K a partir de D+L até
    /// a cabeça lateral, a F da haste, com profundidade G, de D até D+L+K+J e ponta em D+N; haste
    /// até D+H+I, onde a ponta reta, de meia largura Q, sobe até A.
    /// Model1 é a seta de 5,00 m; Model2, a de 7,50 m, nas mesmas proporções.
    /// </summary>
    public abstract class StraightTurnArrowParameters
    {
        public double A { get; set; }
        public double D { get; set; }
        public double E { get; set; }
        public double F { get; set; }
        public double G { get; set; }
        public double H { get; set; }
        public double I { get; set; }
        public double J { get; set; }
        public double K { get; set; }
        public double L { get; set; }
        public double N { get; set; }
        public double Q { get; set; }

        /// <summary>As medidas da seta de 5,00 m vezes a escala (1,5 dá a de 7,50 m).</summary>
        protected static T Sized<T>(double scale) where T : StraightTurnArrowParameters, new() => new T
        {
            A = 5.00 * scale, D = 2.50 * scale, E = 0.30 * scale, F = 0.20 * scale, G = 0.60 * scale, H = 0.65 * scale,
            I = 1.25 * scale, J = 0.35 * scale, K = 0.30 * scale, L = 0.35 * scale, N = 0.50 * scale, Q = 0.10 * scale
        };
    }

    public class StraightRightArrowParameters : StraightTurnArrowParameters
    {
        public static StraightRightArrowParameters Model1() => Sized<StraightRightArrowParameters>(1.0);
        public static StraightRightArrowParameters Model2() => Sized<StraightRightArrowParameters>(1.5);
    }

    public class StraightLeftArrowParameters : StraightTurnArrowParameters
    {
        public static StraightLeftArrowParameters Model1() => Sized<StraightLeftArrowParameters>(1.0);
        public static StraightLeftArrowParameters Model2() => Sized<StraightLeftArrowParameters>(1.5);
    }
}
