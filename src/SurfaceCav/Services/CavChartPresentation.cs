/*
 * Builds the LiveCharts setup for an elevation chart: an area line and a volume line plotted
 * against elevation on a shared X axis, each scaled on its own Y axis. The constructor derives the
 * axis limits from the data first and then builds the series and axes from those limits, so every
 * property is fixed once it returns. AxisMaximum rounds the Y limits up to a readable value, and
 * Number formats every tick label.
 */
using System.Globalization;
using System.Linq;

using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;

using SkiaSharp;

using SurfaceCav.Models;

namespace SurfaceCav.Services
{
    public sealed class CavChartPresentation
    {
        /// <summary>
        /// Hex RGB without the leading '#'; CreateSeries adds it before parsing.
        /// </summary>
        public const string AreaColor = "4472C4";
        public const string VolumeColor = "ED7D31";

        public ISeries[] Series { get; }
        public Axis[] XAxes { get; }
        public Axis[] YAxes { get; }

        public double MinimumElevation { get; }
        public double MaximumElevation { get; }
        public double MaximumArea { get; }
        public double MaximumVolume { get; }

        public CavChartPresentation(System.Collections.Generic.IReadOnlyList<ElevationArea> data)
        {
            // Rejecting an empty list up front matters because Min and Max below would otherwise
            // throw on an empty sequence.
            if (data.Count == 0)
                throw new System.ArgumentException("Nenhum dado para o gráfico.");

            MinimumElevation = data.Min(r => r.Elevation);
            MaximumElevation = data.Max(r => r.Elevation);
            // If every elevation is equal, the X range would have zero width; widening by 0.5 on
            // each side (100 becomes 99.5 to 100.5) keeps the points visible.
            if (MaximumElevation == MinimumElevation)
            {
                MinimumElevation -= 0.5;
                MaximumElevation += 0.5;
            }
            // Both Y axes start at zero, so only their maxima need rounding.
            MaximumArea = AxisMaximum(data.Max(r => r.Area));
            MaximumVolume = AxisMaximum(data.Max(r => r.Volume));

            // The last argument is the Y axis index: area scales on YAxes[0] and volume on
            // YAxes[1].
            Series = new ISeries[2]
            {
                CreateSeries(
                    "Área (m²)",
                    data.Select(r => new ObservablePoint(r.Elevation, r.Area)).ToArray(),
                    AreaColor,
                    0),
                CreateSeries(
                    "Volume (m³)",
                    data.Select(r => new ObservablePoint(r.Elevation, r.Volume)).ToArray(),
                    VolumeColor,
                    1)
            };

            // One grid paint is used for the X axis and the area axis.
            var grid = new SolidColorPaint(SKColor.Parse("#D9D9D9"), 1);
            XAxes = new Axis[1]
            {
                new Axis
                {
                    Name = "Cota (m)",
                    MinLimit = MinimumElevation,
                    MaxLimit = MaximumElevation,
                    Labeler = Number,
                    TextSize = 11,
                    NameTextSize = 13,
                    SeparatorsPaint = grid
                }
            };
            // The volume axis is inverted and placed at the opposite end, and it has no
            // separators, so horizontal grid lines come from the area axis only.
            YAxes = new Axis[2]
            {
                new Axis
                {
                    Name = "Área (m²)",
                    MinLimit = 0,
                    MaxLimit = MaximumArea,
                    IsInverted = false,
                    Labeler = Number,
                    TextSize = 11,
                    NameTextSize = 13,
                    SeparatorsPaint = grid
                },
                new Axis
                {
                    Name = "Volume (m³)",
                    MinLimit = 0,
                    MaxLimit = MaximumVolume,
                    IsInverted = true,
                    Position = LiveChartsCore.Measure.AxisPosition.End,
                    Labeler = Number,
                    TextSize = 11,
                    NameTextSize = 13,
                    SeparatorsPaint = null
                }
            };
        }

        /// <summary>
        /// Uses two decimals in Brazilian Portuguese style, so 1234.5 becomes "1.234,50".
        /// </summary>
        private static string Number(double value)
        {
            return value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private static LineSeries<ObservablePoint> CreateSeries(
            string name,
            ObservablePoint[] values,
            string color,
            int axis)
        {
            // Every series scales on X axis 0. LineSmoothness 0 draws straight segments between
            // points, and a zero animation speed shows changes at once.
            return new LineSeries<ObservablePoint>
            {
                Name = name,
                Values = values,
                ScalesXAt = 0,
                ScalesYAt = axis,
                LineSmoothness = 0,
                Stroke = new SolidColorPaint(SKColor.Parse("#" + color), 2),
                Fill = null,
                GeometrySize = 5,
                GeometryStroke = new SolidColorPaint(SKColor.Parse("#" + color), 1),
                GeometryFill = new SolidColorPaint(SKColor.Parse("#" + color)),
                AnimationsSpeed = System.TimeSpan.Zero
            };
        }

        /// <summary>
        /// Rounds up to the next multiple of a fifth of the value's power of ten. For 37, Log10 is
        /// 1.57, its floor is 1, and 10/5 = 2; Ceiling(18.5) = 19, so the result is 38. Zero or
        /// negative maxima return 1 so the axis keeps a positive span.
        /// </summary>
        public static double AxisMaximum(double value)
        {
            if (value <= 0)
                return 1;
            double magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(value))) / 5;
            return System.Math.Ceiling(value / magnitude) * magnitude;
        }
    }
}
