/*
 * Reads the calculated points and links of every applied assembly on a corridor baseline once and
 * stores them as station series per code. Per-station queries are then answered by an exact match
 * or by linear interpolation. Series are keyed by side and corridor code, as in "Dir_ETW", and are
 * sorted by station after loading, which the lookup methods rely on. A null baseline leaves both
 * maps empty, so HasData is false and every lookup returns false.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reporting.Providers
{
    public class CorridorInterpolatorCache
    {
        public bool HasData => _points.Count > 0 || _links.Count > 0;

        /// <summary>
        /// For each side_code key, this holds the station, the signed offset from the baseline and
        /// the elevation. A code repeated at one station adds several entries.
        /// </summary>
        private readonly Dictionary<string, List<(double Station, double OffsetY, double Z)>> _points = new Dictionary<string, List<(double, double, double)>>();
        private readonly Dictionary<string, List<(double Station, double Slope)>> _links = new Dictionary<string, List<(double, double)>>();

        public CorridorInterpolatorCache(Baseline activeBaseline)
        {
            if (activeBaseline == null) return;
            BuildCache(activeBaseline);
        }

        public IEnumerable<string> GetPointKeys() => _points.Keys;
        public IEnumerable<string> GetLinkKeys() => _links.Keys;

        private void BuildCache(Baseline activeBaseline)
        {
            foreach (BaselineRegion region in activeBaseline.BaselineRegions)
            {
                foreach (AppliedAssembly assembly in region.AppliedAssemblies)
                {
                    if (assembly.Points.Count == 0) continue;

                    // All points and links of an assembly take the station of its first point.
                    double currentStation = assembly.Points[0].StationOffsetElevationToBaseline.X;

                    foreach (CalculatedPoint p in assembly.Points)
                    {
                        var soe = p.StationOffsetElevationToBaseline;
                        double offsetY = soe.Y;
                        double z = p.XYZ.Z;

                        // Negative offsets count as left; a zero offset, such as a centerline
                        // point, counts as right.
                        string side = offsetY < 0 ? "Esq" : "Dir";

                        foreach (string rawCode in p.CorridorCodes)
                        {
                            string code = rawCode.Trim();
                            if (string.IsNullOrEmpty(code)) continue;

                            string key = $"{side}_{code}";
                            if (!_points.ContainsKey(key)) _points[key] = new List<(double, double, double)>();
                            _points[key].Add((currentStation, offsetY, z));
                        }
                    }

                    // SUPER-ELEVAÇÃO
                    foreach (CalculatedLink link in assembly.Links)
                    {
                        if (link.CalculatedPoints.Count >= 2)
                        {
                            // The two points nearest the baseline define the link's slope, and any
                            // further points are ignored. Example: offsets -3.5 at elevation
                            // 100.00 and -7.0 at 99.93 give deltaX 3.5, deltaZ -0.07 and slope
                            // -0.02, so a negative slope falls away from the baseline.
                            var pts = link.CalculatedPoints.OrderBy(p => Math.Abs(p.StationOffsetElevationToBaseline.Y)).ToList();
                            double offsetY1 = pts[0].StationOffsetElevationToBaseline.Y;
                            double offsetY2 = pts[1].StationOffsetElevationToBaseline.Y;
                            double z1 = pts[0].XYZ.Z;
                            double z2 = pts[1].XYZ.Z;

                            string side = ((offsetY1 + offsetY2) / 2.0) < 0 ? "Esq" : "Dir";

                            double deltaZ = z2 - z1;
                            double deltaX = Math.Abs(offsetY2) - Math.Abs(offsetY1);
                            // A link whose two points share the same offset distance gets slope 0
                            // instead of a division by zero.
                            double slope = deltaX != 0 ? deltaZ / deltaX : 0;

                            foreach (string rawCode in link.CorridorCodes)
                            {
                                string code = rawCode.Trim();
                                if (string.IsNullOrEmpty(code)) continue;

                                string key = $"{side}_{code}";
                                if (!_links.ContainsKey(key)) _links[key] = new List<(double, double)>();
                                _links[key].Add((currentStation, slope));
                            }
                        }
                    }
                }
            }

            // SORT CACHE AFTER LOADING
            foreach (var k in _points.Keys.ToList()) _points[k] = _points[k].OrderBy(p => p.Station).ToList();
            foreach (var k in _links.Keys.ToList()) _links[k] = _links[k].OrderBy(p => p.Station).ToList();
        }

        public bool TryInterpolatePoint(string key, double targetStation, out double offsetY, out double z)
        {
            offsetY = 0; z = 0;
            if (!_points.TryGetValue(key, out var pts) || pts.Count == 0) return false;

            // Já está ordenado da inicialização
            int exactIdx = pts.FindIndex(p => Math.Abs(p.Station - targetStation) <= 0.005);
            // A station within 0.005 of a stored sample returns that sample unchanged; with
            // duplicates, the first one after sorting wins.
            if (exactIdx >= 0) { offsetY = pts[exactIdx].OffsetY; z = pts[exactIdx].Z; return true; }

            // There is no extrapolation: stations outside the series range return false and leave
            // the outputs at 0.
            if (targetStation < pts.First().Station || targetStation > pts.Last().Station) return false;

            var prev = pts.LastOrDefault(p => p.Station < targetStation);
            var next = pts.FirstOrDefault(p => p.Station > targetStation);

            // Within range and without an exact match, prev and next are the samples on either
            // side of the target. The check returns false unless next lies strictly after prev.
            if (prev.Station != next.Station && next.Station > prev.Station)
            {
                // Example: samples at 100 (offset -3.5, z 50.0) and 120 (offset -4.5, z 52.0) with
                // a target of 105 give factor 0.25, offset -3.75 and z 50.5.
                double factor = (targetStation - prev.Station) / (next.Station - prev.Station);
                offsetY = prev.OffsetY + (next.OffsetY - prev.OffsetY) * factor;
                z = prev.Z + (next.Z - prev.Z) * factor;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same lookup as TryInterpolatePoint, applied to slopes, so slopes between
        /// sampled stations are blended linearly.
        /// </summary>
        public bool TryInterpolateLink(string key, double targetStation, out double slope)
        {
            slope = 0;
            if (!_links.TryGetValue(key, out var pts) || pts.Count == 0) return false;

            int exactIdx = pts.FindIndex(p => Math.Abs(p.Station - targetStation) <= 0.005);
            if (exactIdx >= 0) { slope = pts[exactIdx].Slope; return true; }

            if (targetStation < pts.First().Station || targetStation > pts.Last().Station) return false;

            var prev = pts.LastOrDefault(p => p.Station < targetStation);
            var next = pts.FirstOrDefault(p => p.Station > targetStation);

            if (prev.Station != next.Station && next.Station > prev.Station)
            {
                double factor = (targetStation - prev.Station) / (next.Station - prev.Station);
                slope = prev.Slope + (next.Slope - prev.Slope) * factor;
                return true;
            }
            return false;
        }
    }
}
