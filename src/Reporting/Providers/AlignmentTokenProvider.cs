/*
 * Supplies the template placeholders for alignment reports and fills them with values for each
 * station. LoadDynamicTokens must run first: it rebuilds the token list from the first selected
 * alignment's metadata and records which profiles were selected, and ResolveStations uses both
 * later. ResolveStations opens one transaction and gathers the profiles, the corridor baseline,
 * the notable geometry points and the list of target stations. It then builds one dictionary per
 * station by seeding every known macro with a placeholder and letting the geometry, centerline,
 * profile and corridor mappers overwrite what they can resolve. Rows come back sorted by numeric
 * station.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Reporting.Civil3D.Services;
using Reporting.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reporting.Providers
{
    public class AlignmentTokenProvider : ICivilObjectTokenProvider, IDynamicTokenProvider
    {
        /// <summary>
        /// Shared between GetTokens, which exposes this list directly, and InitializeDictionary,
        /// which seeds every row with its macros. It is rebuilt by each LoadDynamicTokens call, so
        /// rows only carry placeholders for tokens built by the latest load.
        /// </summary>
        private readonly List<TemplateToken> _dynamicTokens = new List<TemplateToken>();
        /// <summary>
        /// Names of the Profile objects in the last selection, passed to the geometry extraction in
        /// ResolveStations. It is empty when no profiles were selected.
        /// </summary>
        private readonly HashSet<string> _selectedProfileNames = new HashSet<string>();

        public string ObjectType => "Alinhamento";
        /// <summary>
        /// This is a substring match, so any type string containing the word is accepted.
        /// </summary>
        public bool CanHandle(string civilObjectType) => civilObjectType.Contains("Alinhamento");

        public IReadOnlyList<TemplateToken> GetTokens()
        {
            return _dynamicTokens;
        }

        public void LoadDynamicTokens(List<object> civilObjects)
        {
            // Both collections are cleared before the alignment check, so a selection without any
            // alignment leaves the provider with no tokens rather than the previous ones.
            _dynamicTokens.Clear();
            _selectedProfileNames.Clear();
            var selectedAlignments = civilObjects.OfType<Alignment>().ToList();
            if (!selectedAlignments.Any()) return;

            foreach (var p in civilObjects.OfType<Profile>()) _selectedProfileNames.Add(p.Name);

            // Only the first alignment's metadata drives the token list, so profile names and
            // corridor codes that exist only on other selected alignments get no tokens.
            var (profiles, pointCodes, linkCodes) = AlignmentMetadataExtractor.Extract(selectedAlignments.First());

            // Static tokens are added before the dynamic ones so the header and centerline entries
            // lead the token list.
            BuildStaticTokens();
            BuildDynamicTokens(profiles, pointCodes, linkCodes);
        }

        public IDictionary<string, string> ResolveAll(object civilObject, ReportFormatSettings settings)
        {
            // Only the alignment name is resolved here; values that depend on the station come
            // from ResolveStations. The cast throws if any other object type is passed.
            var alig = (Alignment)civilObject;
            return new Dictionary<string, string> { { "{{Alinhamento.Nome}}", alig.Name } };
        }

        public List<Dictionary<string, string>> ResolveStations(object civilObject, ReportFormatSettings settings)
        {
            var alig = (Alignment)civilObject;
            var rows = new List<Dictionary<string, string>>();

            // Profiles and corridors are opened for read inside this single transaction, so every
            // mapper call below runs before it is committed and disposed.
            using (var tr = alig.Database.TransactionManager.StartTransaction())
            {
                var profiles = GetProfiles(alig, tr);

                var activeBaseline = CorridorDataExtractor.GetActiveBaseline(alig, tr);

                // Its notable stations feed the station list below, and the same result is reused
                // for every row to mark the notable points.
                var geomData = GeometryExtractionOrchestrator.Extract(alig, profiles, settings, _selectedProfileNames);

                var targetStations = StationCalculator.Calculate(alig, settings, geomData.GetAllNotableStations());

                // Built once per report so corridor points and links are read from the baseline a
                // single time and then only interpolated per station. A null baseline yields an
                // empty cache.
                var interpolatorCache = new CorridorInterpolatorCache(activeBaseline);

                foreach (var station in targetStations)
                {
                    var dict = InitializeDictionary(station, settings);

                    MapGeometryTokens(dict, station, geomData, settings, profiles);
                    MapAlignmentCenterTokens(dict, station, alig, settings);
                    MapProfileTokens(dict, station, profiles, settings);
                    MapCorridorTokens(dict, station, alig, interpolatorCache, settings);

                    rows.Add(dict);
                }
                tr.Commit();
                // _RawStation holds the station as invariant-culture text so it parses back
                // exactly here. The helper key is then removed from each row in place, leaving
                // only macro keys.
                return rows.OrderBy(d => double.Parse(d["_RawStation"], System.Globalization.CultureInfo.InvariantCulture))
                           .Select(d => { d.Remove("_RawStation"); return d; })
                           .ToList();
            }
        }

        private void BuildStaticTokens()
        {
            _dynamicTokens.Add(new TemplateToken { Category = "Geral", Group = "Cabeçalho", Label = "Nome do Eixo", Macro = "{{Alinhamento.Nome}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Geral", Group = "Cabeçalho", Label = "Estaca", Macro = "{{Estaca}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Geral", Group = "Geometria Horizontal", Label = "Ponto Notável (Eixo)", Macro = "{{Estaca.Notavel}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Geral", Group = "Geometria Horizontal", Label = "Coord X (Ponto Notável)", Macro = "{{Estaca.Notavel.X}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Geral", Group = "Geometria Horizontal", Label = "Coord Y (Ponto Notável)", Macro = "{{Estaca.Notavel.Y}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Eixo (Centro)", Group = "Coordenadas Globais", Label = "Coord X do Eixo", Macro = "{{Centro.X}}" });
            _dynamicTokens.Add(new TemplateToken { Category = "Eixo (Centro)", Group = "Coordenadas Globais", Label = "Coord Y do Eixo", Macro = "{{Centro.Y}}" });
        }

        private void BuildDynamicTokens(IEnumerable<string> profiles, IEnumerable<string> pointCodes, IEnumerable<string> linkCodes)
        {
            foreach (var p in profiles)
            {
                // Doubled braces in the interpolated string produce literal double braces, so
                // profile "PV" gives {{Perfil.PV.Z}}. This must match the keys written in
                // MapProfileTokens and MapGeometryTokens.
                _dynamicTokens.Add(new TemplateToken { Category = "Eixo (Centro)", Group = "Cotas dos Perfis (Z)", Label = $"Cota ({p})", Macro = $"{{{{Perfil.{p}.Z}}}}" });
                _dynamicTokens.Add(new TemplateToken { Category = "Eixo (Centro)", Group = "Pontos Notáveis Verticais", Label = $"Ponto Notável ({p})", Macro = $"{{{{Perfil.{p}.Notavel}}}}" });
                _dynamicTokens.Add(new TemplateToken { Category = "Eixo (Centro)", Group = "Pontos Notáveis Verticais", Label = $"Cota do Ponto ({p})", Macro = $"{{{{Perfil.{p}.Notavel.Z}}}}" });
            }

            foreach (var code in pointCodes)
            {
                // Every point code gets all five tokens on both sides, even if the corridor has it
                // on one side only; the unused side keeps its "-" placeholder.
                foreach (var side in new[] { "Esq", "Dir" })
                {
                    var category = side == "Esq" ? "Lado Esquerdo" : "Lado Direito";
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Ponto: {code}", Label = "Nome", Macro = $"{{{{Ponto.{side}.Name.{code}}}}}" });
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Ponto: {code}", Label = "Coordenada X", Macro = $"{{{{Ponto.{side}.X.{code}}}}}" });
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Ponto: {code}", Label = "Coordenada Y", Macro = $"{{{{Ponto.{side}.Y.{code}}}}}" });
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Ponto: {code}", Label = "Offset", Macro = $"{{{{Ponto.{side}.Offset.{code}}}}}" });
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Ponto: {code}", Label = "Elevação (Z)", Macro = $"{{{{Ponto.{side}.Z.{code}}}}}" });
                }
            }

            foreach (var code in linkCodes)
            {
                foreach (var side in new[] { "Esq", "Dir" })
                {
                    var category = side == "Esq" ? "Lado Esquerdo" : "Lado Direito";
                    // Link codes get only a slope token per side, matching what MapCorridorTokens
                    // writes from the link cache.
                    _dynamicTokens.Add(new TemplateToken { Category = category, Group = $"Link (Declividade): {code}", Label = "Declividade (%)", Macro = $"{{{{Link.{side}.Slope.{code}}}}}" });
                }
            }
        }

        private List<Profile> GetProfiles(Alignment alig, Transaction tr)
        {
            var profiles = new List<Profile>();
            // Every profile attached to the alignment is read, not only the selected ones, so
            // elevations are mapped for all of them.
            foreach (ObjectId id in alig.GetProfileIds())
                profiles.Add(tr.GetObject(id, OpenMode.ForRead) as Profile);
            return profiles;
        }

        private Dictionary<string, string> InitializeDictionary(double station, ReportFormatSettings settings)
        {
            var dict = new Dictionary<string, string>();
            // Tokens containing ".Notavel" default to an empty string so stations that are not
            // notable show blanks. All other tokens default to "-" until a mapper overwrites them.
            foreach (var t in _dynamicTokens) dict[t.Macro] = t.Macro.Contains(".Notavel") ? "" : "-";

            // Invariant culture keeps the decimal separator a dot, so the double.Parse in
            // ResolveStations reads it back correctly under a culture that uses a comma.
            dict["_RawStation"] = station.ToString(System.Globalization.CultureInfo.InvariantCulture);
            dict["{{Estaca}}"] = FormatterHelper.FormatStation(station, settings);

            return dict;
        }

        private void MapGeometryTokens(Dictionary<string, string> dict, double station, GeometryExtractionResult geomData, ReportFormatSettings settings, List<Profile> profiles)
        {
            if (settings.IncludeGeometryPoints)
            {
                // Matching uses a 0.001 tolerance because target stations are rounded to four
                // decimals in StationCalculator. If two points share a station, the first match
                // wins.
                var ap = geomData.AlignmentPoints.FirstOrDefault(p => Math.Abs(p.Station - station) <= 0.001);
                if (ap != null)
                {
                    dict["{{Estaca.Notavel}}"] = ap.Type.ToString();
                    dict["{{Estaca.Notavel.X}}"] = ap.Coordinate.X.ToString(settings.CoordinateFormat);
                    dict["{{Estaca.Notavel.Y}}"] = ap.Coordinate.Y.ToString(settings.CoordinateFormat);
                }
            }
            if (settings.IncludeVerticalGeometryPoints)
            {
                foreach (var p in profiles)
                {
                    // Profiles with no entry in ProfilePoints are skipped, leaving their notable
                    // tokens empty.
                    if (geomData.ProfilePoints.TryGetValue(p.Name, out var pGeoms))
                    {
                        var pp = pGeoms.FirstOrDefault(pt => Math.Abs(pt.Station - station) <= 0.001);
                        if (pp != null)
                        {
                            dict["{{Perfil." + p.Name + ".Notavel}}"] = pp.Type.ToString();
                            dict["{{Perfil." + p.Name + ".Notavel.Z}}"] = pp.Elevation.ToString(settings.ElevationFormat);
                        }
                    }
                }
            }
        }

        private void MapAlignmentCenterTokens(Dictionary<string, string> dict, double station, Alignment alig, ReportFormatSettings settings)
        {
            try
            {
                double targetStation = station;
                // Clamping keeps PointLocation inside the alignment, so a report range that starts
                // before the alignment gets the start coordinates. Any failure is swallowed,
                // leaving the "-" placeholders.
                if (targetStation > alig.EndingStation) targetStation = alig.EndingStation;
                if (targetStation < alig.StartingStation) targetStation = alig.StartingStation;

                double x = 0, y = 0;
                // An offset of 0 yields the centerline coordinates at the station.
                alig.PointLocation(targetStation, 0, ref x, ref y);

                dict["{{Centro.X}}"] = x.ToString(settings.CoordinateFormat);
                dict["{{Centro.Y}}"] = y.ToString(settings.CoordinateFormat);
            }
            catch { }
        }

        private void MapProfileTokens(Dictionary<string, string> dict, double station, List<Profile> profiles, ReportFormatSettings settings)
        {
            foreach (var p in profiles)
            {
                try
                {
                    double targetStation = station;
                    // Clamping means a station beyond a profile's range reports the elevation at
                    // its nearest end. For example, a profile spanning 20 to 480 reports its
                    // elevation at 480 for station 500.
                    if (targetStation > p.EndingStation) targetStation = p.EndingStation;
                    if (targetStation < p.StartingStation) targetStation = p.StartingStation;

                    // Each profile has its own try, so a failure on one profile leaves only that
                    // profile's token at "-".
                    dict[$"{{{{Perfil.{p.Name}.Z}}}}"] = p.ElevationAt(targetStation).ToString(settings.ElevationFormat);
                }
                catch { }
            }
        }

        private void MapCorridorTokens(Dictionary<string, string> dict, double station, Alignment alig, CorridorInterpolatorCache cache, ReportFormatSettings settings)
        {
            // Without an active baseline the cache is empty and all corridor tokens keep their
            // placeholders.
            if (!cache.HasData) return;

            foreach (var key in cache.GetPointKeys())
            {
                // Keys are built as side, underscore, code, so splitting at the first underscore
                // keeps codes that contain underscores intact: "Esq_ETW_1" gives side "Esq" and
                // code "ETW_1".
                int idx = key.IndexOf('_');
                string side = key.Substring(0, idx);
                string code = key.Substring(idx + 1);

                // The name is written even when the interpolation below fails, so any code present
                // in the cache shows its name on every row.
                dict[$"{{{{Ponto.{side}.Name.{code}}}}}"] = code;

                if (cache.TryInterpolatePoint(key, station, out double offsetY, out double z))
                {
                    // The offset is reported as a magnitude because the side already gives the
                    // direction. The signed value is kept for PointLocation below.
                    dict[$"{{{{Ponto.{side}.Offset.{code}}}}}"] = Math.Abs(offsetY).ToString(settings.OffsetFormat);
                    dict[$"{{{{Ponto.{side}.Z.{code}}}}}"] = z.ToString(settings.ElevationFormat);

                    try
                    {
                        double targetStation = station;
                        if (targetStation > alig.EndingStation) targetStation = alig.EndingStation;
                        if (targetStation < alig.StartingStation) targetStation = alig.StartingStation;

                        double px = 0, py = 0;
                        // Here the signed offset places the point on the correct side of the
                        // alignment; the station is clamped the same way as for the centerline.
                        alig.PointLocation(targetStation, offsetY, ref px, ref py);
                        dict[$"{{{{Ponto.{side}.X.{code}}}}}"] = px.ToString(settings.CoordinateFormat);
                        dict[$"{{{{Ponto.{side}.Y.{code}}}}}"] = py.ToString(settings.CoordinateFormat);
                    }
                    catch { }
                }
            }

            foreach (var key in cache.GetLinkKeys())
            {
                int idx = key.IndexOf('_');
                string side = key.Substring(0, idx);
                string code = key.Substring(idx + 1);

                if (cache.TryInterpolateLink(key, station, out double slope))
                {
                    // Slope is stored as a fraction, so -0.02 is written as "-2.00%". Invariant
                    // culture keeps a dot decimal regardless of the format settings.
                    dict[$"{{{{Link.{side}.Slope.{code}}}}}"] = (slope * 100).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "%";
                }
            }
        }
    }
}
