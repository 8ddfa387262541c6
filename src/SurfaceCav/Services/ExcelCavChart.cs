/*
 * Builds a chart part and a drawing part for one worksheet, then links them into it. The chart
 * holds two scatter charts on separate axis pairs: area on axes 1 and 2 (bottom and left), and
 * volume on axes 3 and 4, where 3 is hidden and 4 sits on the right, inverted. Each series
 * references its sheet cells and also caches the given values. The drawing anchors the chart over
 * fixed cells, and the Drawing element added last to the worksheet is what ties the two to the
 * sheet.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SurfaceCav.Models;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace SurfaceCav.Services
{
    /// <summary>
    /// The CAV chart of the exported sheet, in the blank rows 8–26: elevation on the horizontal
    /// axis, area rising on the left axis and cumulative volume growing downward on the right one,
    /// read from the table's columns A, B and E.
    /// </summary>
    public static class ExcelCavChart
    {
        /// <summary>
        /// Quoted because the sheet name holds a space; the trailing ! lets it prefix cell
        /// references.
        /// </summary>
        private const string Sheet = "'Relatório CAV'!";

        public static void Add(WorksheetPart worksheetPart, IReadOnlyList<ElevationArea> data)
        {
            DrawingsPart drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();
            ChartPart chartPart = drawingsPart.AddNewPart<ChartPart>();
            // Data rows follow the header, so with the header in row h, 10 points end at row h +
            // 10.
            int lastRow = ExcelExporter.HeaderRow + data.Count;

            // Axis ids pair up with the Scatter calls: area uses 1 and 2, volume uses 3 and 4.
            // Axis 4 is inverted and crosses axis 3 at its maximum, so volume is drawn growing
            // downward on the right. AutoTitleDeleted drops the automatic chart title.
            chartPart.ChartSpace = new C.ChartSpace(
                new C.RoundedCorners { Val = false },
                new C.Chart(
                    new C.AutoTitleDeleted { Val = true },
                    new C.PlotArea(
                        new C.Layout(),
                        Scatter(Series(0, "B", "Área (m²)", lastRow, data.Select(r => r.Elevation), data.Select(r => r.Area), CavChartPresentation.AreaColor), 1, 2),
                        Scatter(Series(1, "E", "Volume acumulado (m³)", lastRow, data.Select(r => r.Elevation), data.Select(r => r.Volume), CavChartPresentation.VolumeColor), 3, 4),
                        Axis(1, 2, C.AxisPositionValues.Bottom, "Cota (m)", false, false, C.CrossesValues.AutoZero),
                        Axis(2, 1, C.AxisPositionValues.Left, "Área (m²)", false, false, C.CrossesValues.AutoZero),
                        Axis(3, 4, C.AxisPositionValues.Bottom, null, true, false, C.CrossesValues.AutoZero),
                        Axis(4, 3, C.AxisPositionValues.Right, "Volume acumulado (m³)", false, true, C.CrossesValues.Maximum)),
                    new C.Legend(new C.LegendPosition { Val = C.LegendPositionValues.Bottom }, new C.Overlay { Val = false }),
                    new C.PlotVisibleOnly { Val = true }));
            // Declares the relationships prefix r on the chart root.
            chartPart.ChartSpace.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            // The markers are zero-based. Column 0, row 7 to column 5, row 26 puts the frame's
            // corners at the top left of A8 and of F27, so it covers A8:E26.
            drawingsPart.WorksheetDrawing = new Xdr.WorksheetDrawing(
                new Xdr.TwoCellAnchor(
                    Marker(new Xdr.FromMarker(), 0, 7),
                    Marker(new Xdr.ToMarker(), 5, 26),
                    new Xdr.GraphicFrame(
                        new Xdr.NonVisualGraphicFrameProperties(
                            new Xdr.NonVisualDrawingProperties { Id = 2U, Name = "Gráfico CAV" },
                            new Xdr.NonVisualGraphicFrameDrawingProperties()),
                        new Xdr.Transform(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = 0, Cy = 0 }),
                        new A.Graphic(new A.GraphicData(new C.ChartReference { Id = drawingsPart.GetIdOfPart(chartPart) })
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }))
                    { Macro = "" },
                    new Xdr.ClientData()));
            // Each part's root element is written to its own part stream.
            drawingsPart.WorksheetDrawing.Save();
            chartPart.ChartSpace.Save();

            // Uses the worksheet's relationship id for the drawings part; this element places the
            // drawing, and with it the chart, on the sheet.
            worksheetPart.Worksheet.Append(new DocumentFormat.OpenXml.Spreadsheet.Drawing { Id = worksheetPart.GetIdOfPart(drawingsPart) });
        }

        private static T Marker<T>(T marker, int column, int row) where T : OpenXmlCompositeElement
        {
            // Follows the schema order of column, column offset, row, row offset; zero offsets
            // snap each corner to the cell's corner.
            marker.Append(new Xdr.ColumnId(column.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"),
                new Xdr.RowId(row.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0"));
            return marker;
        }

        private static C.ScatterChart Scatter(C.ScatterChartSeries series, uint xAxis, uint yAxis)
        {
            // One scatter chart per series, each bound to its own X and Y axis ids.
            return new C.ScatterChart(
                new C.ScatterStyle { Val = C.ScatterStyleValues.LineMarker },
                new C.VaryColors { Val = false },
                series,
                new C.AxisId { Val = xAxis },
                new C.AxisId { Val = yAxis });
        }

        /// <summary>One line of the chart: X from column A, Y from the given column, named by its header.</summary>
        private static C.ScatterChartSeries Series(uint index, string column, string name, int lastRow, IEnumerable<double> x, IEnumerable<double> y, string color)
        {
            // For column E this gives 'Relatório CAV'!$E$h, the header cell. The name is also
            // cached, so the legend can show it before Excel resolves the reference.
            string header = string.Format(CultureInfo.InvariantCulture, "{0}${1}${2}", Sheet, column, ExcelExporter.HeaderRow);
            // A line width of 28575 EMU is 2.25 pt at 12700 EMU per point. Markers are 5-point
            // circles filled and outlined in the series colour. X always comes from column A.
            return new C.ScatterChartSeries(
                new C.Index { Val = index },
                new C.Order { Val = index },
                new C.SeriesText(new C.StringReference(new C.Formula(header),
                    new C.StringCache(new C.PointCount { Val = 1U }, new C.StringPoint(new C.NumericValue(name)) { Index = 0U }))),
                new C.ChartShapeProperties(new A.Outline(Solid(color)) { Width = 28575 }),
                new C.Marker(new C.Symbol { Val = C.MarkerStyleValues.Circle }, new C.Size { Val = 5 },
                    new C.ChartShapeProperties(Solid(color), new A.Outline(Solid(color)))),
                new C.XValues(Numbers("A", lastRow, x)),
                new C.YValues(Numbers(column, lastRow, y)),
                new C.Smooth { Val = false });
        }

        /// <summary>A reference to a data column with its values cached, so the chart shows before Excel recalculates.</summary>
        private static C.NumberReference Numbers(string column, int lastRow, IEnumerable<double> values)
        {
            var cache = new C.NumberingCache(new C.FormatCode("General"));
            // Point index, counted from 0 in data order.
            uint count = 0;
            foreach (double value in values)
                cache.Append(new C.NumericPoint(new C.NumericValue(value.ToString("R", CultureInfo.InvariantCulture))) { Index = count++ });
            // Inserted after the format code because the schema puts the count before the points,
            // and the count is only known once the loop ends.
            cache.InsertAfter(new C.PointCount { Val = count }, cache.FormatCode);
            // For column E, with first data row f and last row l, this gives 'Relatório
            // CAV'!$E$f:$E$l.
            return new C.NumberReference(
                new C.Formula(string.Format(CultureInfo.InvariantCulture, "{0}${1}${2}:${1}${3}", Sheet, column, ExcelExporter.FirstDataRow, lastRow)),
                cache);
        }

        /// <summary>
        /// crossing is the id of the perpendicular axis, hidden sets Delete, and inverted gives
        /// MaxMin orientation, so values grow the opposite way.
        /// </summary>
        private static C.ValueAxis Axis(uint id, uint crossing, C.AxisPositionValues position, string title, bool hidden, bool inverted, C.CrossesValues crosses)
        {
            var axis = new C.ValueAxis(
                new C.AxisId { Val = id },
                new C.Scaling(new C.Orientation { Val = inverted ? C.OrientationValues.MaxMin : C.OrientationValues.MinMax }),
                new C.Delete { Val = hidden },
                new C.AxisPosition { Val = position });
            // Only the left axis and a visible bottom axis get gridlines, so axes 3 and 4 draw no
            // second grid.
            if (position == C.AxisPositionValues.Left || (position == C.AxisPositionValues.Bottom && !hidden))
                axis.Append(new C.MajorGridlines(new C.ChartShapeProperties(new A.Outline(Solid("D9D9D9")))));
            // A null title, as for axis 3, adds none.
            if (title != null)
                axis.Append(new C.Title(new C.ChartText(new C.RichText(new A.BodyProperties(), new A.ListStyle(),
                    new A.Paragraph(new A.Run(new A.Text(title))))), new C.Overlay { Val = false }));
            // Appended after the gridlines and title to keep the schema's element order.
            axis.Append(
                new C.NumberingFormat { FormatCode = "#,##0.00", SourceLinked = false },
                new C.TickLabelPosition { Val = C.TickLabelPositionValues.NextTo },
                new C.CrossingAxis { Val = crossing },
                new C.Crosses { Val = crosses },
                new C.CrossBetween { Val = C.CrossBetweenValues.MidpointCategory });
            return axis;
        }

        /// <summary>
        /// The colour is hex RGB without a #, as in D9D9D9 for the gridlines.
        /// </summary>
        private static A.SolidFill Solid(string color) => new A.SolidFill(new A.RgbColorModelHex { Val = color });
    }
}
