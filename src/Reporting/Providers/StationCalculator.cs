/*
 * Builds the sorted list of stations to report from the range ends, the regular interval stations
 * and the notable stations inside the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using Reporting.Models;

namespace Reporting.Providers
{
    public static class StationCalculator
    {
        public static System.Collections.Generic.List<double> Calculate(Alignment alig, ReportFormatSettings settings, IEnumerable<double> notableStations)
        {
            double start = settings.StartStation ?? alig.StartingStation;
            double end = settings.EndStation ?? alig.EndingStation;

            var stations = new List<double> { start, end };

            // The loop starts at the first multiple of the minor interval at or after start and
            // runs to end with a 0.001 tolerance. A station is kept only if it is also a multiple
            // of the major interval, unless minor stations are requested. Example: start 5, minor
            // 20 and major 100 with minor stations off keep 100, 200 and so on.
            for (double s = Math.Ceiling(start / settings.MinorStationInterval) * settings.MinorStationInterval; s <= end + 0.001; s += settings.MinorStationInterval)
            {
                if (Math.Abs(Math.Round(s / settings.MajorStationInterval) * settings.MajorStationInterval - s) <= 0.001 || settings.IncludeMinorStations)
                    stations.Add(s);
            }

            foreach (var notable in notableStations)
            {
                if (notable >= start && notable <= end) stations.Add(notable);
            }

            // Rounding to four decimals lets Distinct merge near-equal values, such as a notable
            // point that falls on an interval station or on a range end.
            return stations.Select(s => Math.Round(s, 4)).Distinct().OrderBy(s => s).ToList();
        }
    }
}
