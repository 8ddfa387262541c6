/*
 * Turns a list of elevation and area pairs into incremental and running volumes using the
 * trapezoid rule. The volumes are written back onto the input items, and the method then returns
 * copies of those items.
 */
using SurfaceCav.Models;
using System.Collections.Generic;

namespace SurfaceCav.Calculation
{
    public static class CavCalculator
    {
        public static bool IsFinite(double value)
        {
            return !double.IsNaN(value) &&
                   !double.IsInfinity(value);
        }

        public static List<ElevationArea> VolumeByArea(
            List<ElevationArea> items)
        {
            List<ElevationArea> result =
                new List<ElevationArea>();
            double increment = 0;

            if (items.Count >= 2)
            {
                // The step comes only from the first two entries and is used for every pair, so
                // the input is taken to be ordered and evenly spaced. For example, elevations 100,
                // 101 and 102 give a step of 1. With fewer than two items the step stays 0 and the
                // loop does not run.
                increment = items[1].Elevation - items[0].Elevation;
            }

            double accumulatedVolume = 0;

            for (int i = 1; i < items.Count; i++)
            {
                double incrementalVolume = 0;

                // Worked example: areas 10 and 20 with a step of 1 give an incremental volume of
                // (10 + 20) / 2 * 1 = 15.
                double previousArea = items[i - 1].Area;
                double currentArea = items[i].Area;

                // Regra do trapézio
                incrementalVolume = (((previousArea + currentArea) / 2) * increment);

                // This writes into the caller's items. The first item is never touched, so it
                // keeps whatever volumes it came in with.
                items[i].VolumeIncremental = incrementalVolume;

                accumulatedVolume += incrementalVolume;

                items[i].Volume = accumulatedVolume;
            }

            // The result holds new objects, so later edits to it do not reach the input list.
            foreach (ElevationArea item in items)
            {
                result.Add(new ElevationArea
                {
                    Elevation = item.Elevation,
                    Area = item.Area,
                    VolumeIncremental = item.VolumeIncremental,
                    Volume = item.Volume
                });
            }

            return result;
        }
    }
}
