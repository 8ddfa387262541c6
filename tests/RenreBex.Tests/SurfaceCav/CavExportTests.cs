/*
 * Checks the CAV report from one fixed three-row table in two ways. ExcelExporter writes an .xlsx
 * to a temporary path, which is reopened with the Open XML SDK, validated and inspected cell by
 * cell and chart by chart. CavChartPresentation builds the on-screen LiveCharts series and axes
 * from the same rows. A third test calls CavRuntime.Initialize twice and only requires that
 * neither call throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using SurfaceCav.Models;
using SurfaceCav.Services;
using Xunit;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace RenreBex.Tests.SurfaceCav
{
    public class CavExportTests
    {
        /// <summary>
        /// Elevations 0 to 10 in steps of 5; each Volume is the running sum of VolumeIncremental,
        /// e.g. 1250 + 250 = 1500, and the first row has no incremental volume.
        /// </summary>
        private static readonly List<ElevationArea> Rows = new List<ElevationArea>
        {
            new ElevationArea { Elevation = 0, Area = 400 },
            new ElevationArea { Elevation = 5, Area = 100, VolumeIncremental = 1250, Volume = 1250 },
            new ElevationArea { Elevation = 10, Area = 0, VolumeIncremental = 250, Volume = 1500 }
        };

        [Fact]
        public void ExportExcel_WritesTheRowsAndTheChartOfThem()
        {
            // A unique file name per run; the finally block deletes it even when an assertion
            // fails.
            string path = Path.Combine(Path.GetTempPath(), "cav-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                new ExcelExporter().ExportToPath(Rows, path, new CavReportInfo { SurfaceName = "Cava", ElevationInterval = 5 });

                using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
                {
                    Assert.Empty(new OpenXmlValidator().Validate(document));
                    WorksheetPart sheet = document.WorkbookPart.WorksheetParts.Single();
                    // Row 32 is the second of the data rows 31 to 33; its cells are elevation,
                    // area, area divided by 10000 (100 / 10000 = 0.01), incremental volume and
                    // volume.
                    S.Cell[] row = sheet.Worksheet.Descendants<S.Row>().Single(r => r.RowIndex == 32).Elements<S.Cell>().ToArray();
                    Assert.Equal(new[] { "5", "100", "0.01", "1250", "1250" }, row.Select(c => c.CellValue.Text));
                    // The third cell is a live formula on the area cell of the same row, and its
                    // cached value is the 0.01 checked above.
                    Assert.Equal("B32/10000", row[2].CellFormula.Text);

                    Assert.NotNull(sheet.Worksheet.Elements<S.Drawing>().Single());
                    var anchor = sheet.DrawingsPart.WorksheetDrawing.Elements<DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor>().Single();
                    // The chart anchor runs from marker row 7 to row 26, which keeps it above the
                    // data that starts at row 31.
                    Assert.Equal(new[] { "7", "26" }, new[] { anchor.FromMarker.RowId.Text, anchor.ToMarker.RowId.Text });

                    C.ChartSpace chart = sheet.DrawingsPart.ChartParts.Single().ChartSpace;
                    C.ScatterChartSeries[] series = chart.Descendants<C.ScatterChartSeries>().ToArray();
                    // The area series reads column B and the volume series column E over the three
                    // data rows; the references quote the sheet name because it contains a space.
                    Assert.Equal(new[] { "'Relatório CAV'!$B$31:$B$33", "'Relatório CAV'!$E$31:$E$33" },
                        series.Select(s => s.GetFirstChild<C.YValues>().Descendants<C.Formula>().Single().Text));
                    Assert.Equal("'Relatório CAV'!$A$31:$A$33", series[1].GetFirstChild<C.XValues>().Descendants<C.Formula>().Single().Text);
                    // Besides the formula, the volume series carries cached numbers equal to the
                    // Volume column.
                    Assert.Equal(new[] { "0", "1250", "1500" }, series[1].GetFirstChild<C.YValues>().Descendants<C.NumericValue>().Select(v => v.Text));
                    Assert.Equal(new[] { "4472C4", "ED7D31" },
                        series.Select(s => s.ChartShapeProperties.Descendants<DocumentFormat.OpenXml.Drawing.RgbColorModelHex>().First().Val.Value));
                    // Volume sits on the right-hand axis, drawn from max to min, so volume grows
                    // downward while area is read on the left.
                    C.ValueAxis volumeAxis = chart.Descendants<C.ValueAxis>().Single(a => a.AxisPosition.Val == C.AxisPositionValues.Right);
                    Assert.Equal(C.OrientationValues.MaxMin, volumeAxis.Scaling.Orientation.Val.Value);
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Chart_PlotsAreaOnTheLeftAndVolumeInvertedOnTheRight()
        {
            var chart = new CavChartPresentation(Rows);

            // Series 0 is area and series 1 is volume, both plotted against elevation.
            Assert.Equal(new[] { 400.0, 100, 0 }, ((ObservablePoint[])((LineSeries<ObservablePoint>)chart.Series[0]).Values).Select(p => p.Y.Value));
            Assert.Equal(new[] { 0, 1250.0, 1500 }, ((ObservablePoint[])((LineSeries<ObservablePoint>)chart.Series[1]).Values).Select(p => p.Y.Value));
            // ScalesYAt 1 ties the volume series to the second Y axis, the inverted one.
            Assert.Equal(1, ((LineSeries<ObservablePoint>)chart.Series[1]).ScalesYAt);
            Assert.True(chart.YAxes[1].IsInverted);
            // The axis limit 1600 lies above the largest volume, 1500.
            Assert.Equal(1600, chart.YAxes[1].MaxLimit);
            // The X axis spans exactly the first and last elevations, 0 to 10.
            Assert.Equal(new double?[] { 0, 10 }, new[] { chart.XAxes[0].MinLimit, chart.XAxes[0].MaxLimit });
        }

        [Fact]
        public void CavRuntime_LoadsTheUnsafeCopyBesideTheAddIn()
        {
            // The command calls it for every new window: it needs Unsafe v6 beside the add-in, and a second call returns.
            Assert.Null(Record.Exception(() => CavRuntime.Initialize()));
            Assert.Null(Record.Exception(() => CavRuntime.Initialize()));
        }
    }
}
