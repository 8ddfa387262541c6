/*
 * Holds report header values, with placeholder names and the creation time as defaults.
 */
using System;

namespace SurfaceCav.Models
{
    public sealed class CavReportInfo
    {
        public string SurfaceName { get; set; } = "Não informada";
        public string DrawingName { get; set; } = "Não informado";
        public DateTime GeneratedAt { get; set; } = DateTime.Now;
        public double? ElevationInterval { get; set; }
    }
}
