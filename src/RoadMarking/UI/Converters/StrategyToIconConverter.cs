/*
 * Turns a strategy name into a vector icon in a 40-by-40 box, using substring tests in a fixed
 * order. Specific names are checked before broader ones, because a longer name also contains the
 * shorter keys. A value that is not a string, or an empty name, gives null; a name that matches
 * nothing gives a plain square. The conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RoadMarking.UI.Converters
{
    /// <summary>
    /// Converte o nome da estratégia do símbolo na Geometry correspondente.
    /// </summary>
    public class StrategyToIconConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string? name = value as string;
            if (string.IsNullOrEmpty(name)) return null;

            // Must stay ahead of the "Siga em Frente" test below, which would otherwise catch this
            // name and give the plain straight arrow.
            if (name.Contains("Siga em Frente ou Vire à Direita") || name.Contains("Siga em Frente ou à Direita"))
            {
                return Geometry.Parse("M 15 0 L 25 15 L 20 15 L 20 20 L 30 20 L 30 10 L 40 25 L 30 40 L 30 30 L 20 30 L 20 40 L 10 40 L 10 15 L 5 15 Z");
            }

            if (name.Contains("Siga em Frente ou Vire à Esquerda") || name.Contains("Siga em Frente ou à Esquerda"))
            {
                return Geometry.Parse("M 25 0 L 15 15 L 20 15 L 20 20 L 10 20 L 10 10 L 0 25 L 10 40 L 10 30 L 20 30 L 20 40 L 30 40 L 30 15 L 35 15 Z");
            }

            if (name.Contains("Retorne à Direita"))
            {
                return Geometry.Parse("M 0 40 L 10 40 L 10 15 L 20 15 L 20 20 L 15 20 L 25 40 L 35 20 L 30 20 L 30 5 L 0 5 Z");
            }

            if (name.Contains("Retorne à Esquerda"))
            {
                return Geometry.Parse("M 40 40 L 30 40 L 30 15 L 20 15 L 20 20 L 25 20 L 15 40 L 5 20 L 10 20 L 10 5 L 40 5 Z");
            }

            // "Direcional" and "Conversão" names get the turn icon. The combined and return names
            // were already taken above.
            if (name.Contains("Direcional à Direita") || name.Contains("Conversão à Direita"))
            {
                return Geometry.Parse("M 10 40 L 10 15 L 25 15 L 25 0 L 40 20 L 25 40 L 25 25 L 20 25 L 20 40 Z");
            }

            if (name.Contains("Direcional à Esquerda") || name.Contains("Conversão à Esquerda"))
            {
                return Geometry.Parse("M 30 40 L 30 15 L 15 15 L 15 0 L 0 20 L 15 40 L 15 25 L 20 25 L 20 40 Z");
            }

            // Catch-all for straight arrows: any remaining name with "Siga em Frente" or "Seta"
            // gets the single upward arrow.
            if (name.Contains("Siga em Frente") || name.Contains("Seta"))
            {
                return Geometry.Parse("M 20 0 L 35 15 L 25 15 L 25 40 L 15 40 L 15 15 L 5 15 Z");
            }

            if (name.Contains("R-2") || name.Contains("Dê a Preferência"))
            {
                return Geometry.Parse("M 0 0 L 40 0 L 20 35 Z");
            }

            if (name.Contains("Cruzamento") || name.Contains("MCF"))
            {
                return Geometry.Parse("M 0 0 L 10 0 L 20 15 L 30 0 L 40 0 L 25 20 L 40 40 L 30 40 L 20 25 L 10 40 L 0 40 L 15 20 Z");
            }

            // Fallback square outline, so every non-empty name still shows an icon.
            return Geometry.Parse("M 0 0 L 40 0 L 40 40 L 0 40 Z");
        }

        public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack is not supported, so bindings that use this converter must be one-way.
            throw new NotSupportedException();
        }
    }
}
