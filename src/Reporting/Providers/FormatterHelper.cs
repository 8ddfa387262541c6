/*
 * Turns a station distance into text made of a major-interval count and a remainder, using the
 * interval, separator and decimal count from the report settings.
 */
using Reporting.Models;
using System;

namespace Reporting.Providers
{
    public static class FormatterHelper
    {
        public static string FormatStation(double station, ReportFormatSettings settings)
        {
            int major = (int)Math.Floor(station / settings.MajorStationInterval);
            double remainder = station - major * settings.MajorStationInterval;

            // Floating error can leave a remainder just under a full interval; within 0.0001 it
            // rolls into the next major count. Example: interval 20 and station 1234.5 give major
            // 61 and remainder 14.5, printed with two decimals as "61", the separator, then
            // "14.50".
            if (Math.Abs(remainder - settings.MajorStationInterval) < 0.0001)
            {
                major++;
                remainder = 0;
            }

            string remStr = remainder.ToString("00." + new string('0', settings.StationDecimals));
            return $"{major}{settings.StationSeparator}{remStr}";
        }
    }
}
