using System.Collections.Generic;
using System.Linq;
using Reporting.Civil3D.Extractors;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Services;
using Xunit;

namespace RenreBex.Tests.Reporting
{
    [Collection("Drawing")]
    public class AlignmentReportTests
    {
        /// <summary>The rows an alignment report fills, through the services the report manager builds.</summary>
        private static List<Dictionary<string, string>> Rows(ReportFormatSettings settings, out AlignmentTokenProvider provider)
        {
            var items = new CivilDocumentService(new ICivilObjectExtractor[] { new AlignmentExtractor() }).GetObjectsByType("Alinhamento");
            var objects = new CivilDataService().GetObjects(items);
            provider = new AlignmentTokenProvider();
            provider.LoadDynamicTokens(objects);
            Assert.Equal("Eixo 1", provider.ResolveAll(objects[0], settings)["{{Alinhamento.Nome}}"]);
            return provider.ResolveStations(objects[0], settings);
        }

        [Fact]
        public void AnAlignmentReportHasARowPerStationWithGeometryProfilesAndCorridor()
        {
            new RoadDrawing();

            var rows = Rows(new ReportFormatSettings(), out AlignmentTokenProvider provider);

            Assert.Contains(provider.GetTokens(), t => t.Macro == "{{Perfil.Terreno.Z}}");
            Assert.Contains(provider.GetTokens(), t => t.Macro == "{{Link.Dir.Slope.Top}}");
            // Every 20 m, the end, the curve's PC, PI and PT, the vertical curve's ends and PIV.
            Assert.Equal(new[] { "0+00.000", "1+00.000", "2+00.000", "3+00.000", "4+00.000", "5+00.000", "6+00.000", "6+19.270",
                "7+00.000", "8+00.000", "8+18.540", "9+00.000", "10+00.000", "11+00.000", "12+00.000", "13+00.000", "13+18.540" },
                rows.Select(r => r["{{Estaca}}"]));

            var pc = rows[5];
            Assert.Equal("PC", pc["{{Estaca.Notavel}}"]);
            Assert.Equal("100.0000", pc["{{Centro.X}}"]);
            Assert.Equal("101.800", pc["{{Perfil.Projeto.Z}}"]);
            Assert.Equal("PIV", pc["{{Perfil.Projeto.Notavel}}"]);
            Assert.Equal("102.000", pc["{{Perfil.Projeto.Notavel.Z}}"]);
            Assert.Equal("97.000", pc["{{Perfil.Terreno.Z}}"]);
            Assert.Equal("3.500", pc["{{Ponto.Esq.Offset.ETW}}"]);
            Assert.Equal("101.730", pc["{{Ponto.Esq.Z.ETW}}"]);
            Assert.Equal("100.0000", pc["{{Ponto.Esq.X.ETW}}"]);
            Assert.Equal("3.5000", pc["{{Ponto.Esq.Y.ETW}}"]);
            Assert.Equal("-3.5000", pc["{{Ponto.Dir.Y.ETW}}"]);
            Assert.Equal("-2.00%", pc["{{Link.Esq.Slope.Top}}"]);

            // The PI: where the two tangents meet, reported at its station on the curve.
            var pi = rows[7];
            Assert.Equal("PI", pi["{{Estaca.Notavel}}"]);
            Assert.Equal("150.0000", pi["{{Estaca.Notavel.X}}"]);
            Assert.Equal("0.0000", pi["{{Estaca.Notavel.Y}}"]);
            Assert.Equal("135.3553", pi["{{Centro.X}}"]);
            Assert.Equal("14.6447", pi["{{Centro.Y}}"]);
            Assert.Equal("", pi["{{Perfil.Projeto.Notavel}}"]);

            Assert.Equal("PTV", rows[6]["{{Perfil.Projeto.Notavel}}"]);
            Assert.Equal("PT", rows[10]["{{Estaca.Notavel}}"]);
            // Between two applied assemblies the corridor is interpolated; past its end it has no value.
            Assert.Equal("100.730", rows[2]["{{Ponto.Esq.Z.ETW}}"]);
            Assert.Equal("-", rows[16]["{{Ponto.Esq.Z.ETW}}"]);
            Assert.Equal("FINAL", rows[16]["{{Estaca.Notavel}}"]);
            // Past its end a profile gives its last elevation.
            Assert.Equal("99.000", rows[16]["{{Perfil.Terreno.Z}}"]);
            Assert.Equal("150.0000", rows[16]["{{Centro.X}}"]);
            Assert.Equal("150.0000", rows[16]["{{Centro.Y}}"]);
        }

        [Fact]
        public void TheSettingsChooseTheRangeTheMinorStationsAndHowStationsAndCoordinatesAreWritten()
        {
            new RoadDrawing();
            var settings = new ReportFormatSettings
            {
                StartStation = 50, EndStation = 150, IncludeMinorStations = true, IncludeGeometryPoints = false,
                IncludeVerticalGeometryPoints = false, StationSeparator = " + ", StationDecimals = 1, CoordinateDecimals = 2
            };

            var rows = Rows(settings, out _);

            Assert.Equal(new[] { "2 + 10.0", "3 + 00.0", "3 + 10.0", "4 + 00.0", "4 + 10.0", "5 + 00.0", "5 + 10.0", "6 + 00.0",
                "6 + 10.0", "7 + 00.0", "7 + 10.0" }, rows.Select(r => r["{{Estaca}}"]));
            Assert.All(rows, r => Assert.Equal("", r["{{Estaca.Notavel}}"]));
            Assert.Equal("50.00", rows[0]["{{Centro.X}}"]);
            // A station a hair short of a major one is written as that major station.
            Assert.Equal("2+00.000", FormatterHelper.FormatStation(39.99999, new ReportFormatSettings()));
            // A station before zero counts whole intervals down and the rest up, with one minus sign.
            Assert.Equal("-1+15.000", FormatterHelper.FormatStation(-5, new ReportFormatSettings()));
        }
    }
}
