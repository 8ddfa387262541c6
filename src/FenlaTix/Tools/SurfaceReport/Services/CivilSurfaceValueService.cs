/*
 * Turns a Civil 3D surface object into a dictionary of display strings. The keys are the same
 * names the attribute providers list, so a macro such as [[CutVolume]] can be filled in. The type
 * keys from GetSurfaceTypeName equal those providers' SurfaceType strings.
 */
using System;
using System.Collections.Generic;
using Autodesk.Civil.DatabaseServices;

namespace FenlaTix.Tools.SurfaceReport.Services
{
    public sealed class CivilSurfaceValueService
    {
        public Dictionary<string, string> ExtractValues(object surfaceObj)
        {
            // Each number is formatted with F2 under the current culture, so an area of 1234.567
            // becomes 1234.57, using that culture's decimal separator.
            if (surfaceObj is TinSurface ts)
            {
                var terrain = ts.GetTerrainProperties();
                var gen = ts.GetGeneralProperties();

                return new Dictionary<string, string>
                {
                    ["Name"] = ts.Name,
                    ["SurfaceArea2D"] = terrain.SurfaceArea2D.ToString("F2"),
                    ["SurfaceArea3D"] = terrain.SurfaceArea3D.ToString("F2"),
                    ["MaximumElevation"] = gen.MaximumElevation.ToString("F2"),
                    ["MinimumElevation"] = gen.MinimumElevation.ToString("F2")
                };
            }

            if (surfaceObj is TinVolumeSurface tvs)
            {
                // Adjusted cut, fill and net volumes are reported, not raw ones.
                var v = tvs.GetVolumeProperties();
                return new Dictionary<string, string>
                {
                    ["Name"] = tvs.Name,
                    ["CutVolume"] = v.AdjustedCutVolume.ToString("F2"),
                    ["FillVolume"] = v.AdjustedFillVolume.ToString("F2"),
                    ["NetVolume"] = v.AdjustedNetVolume.ToString("F2")
                };
            }

            // Any other type ends here, null included, since a type pattern never matches null.
            throw new NotSupportedException("Tipo de surface não suportado para relatório.");
        }

        public string GetSurfaceTypeName(object surfaceObj)
        {
            if (surfaceObj is TinSurface) return "TinSurface";
            if (surfaceObj is TinVolumeSurface) return "TinVolumeSurface";
            // Other types fall back to their runtime class name.
            return surfaceObj.GetType().Name;
        }
    }
}
