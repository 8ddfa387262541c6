namespace Reporting.Models
{
    /// <summary>
    /// Number and station formatting options shared by the providers and the rich-text interface.
    /// </summary>
    public class ReportFormatSettings
    {
        // ── Opções de Estacionamento (Alinhamentos) ──
        /// <summary>Estaca inicial. Se null, usa a StationStart real do alinhamento civil.</summary>
        public double? StartStation { get; set; } = null;
        /// <summary>Estaca final. Se null, usa a StationEnd real do alinhamento civil.</summary>
        public double? EndStation { get; set; } = null;
        
        /// <summary>Intervalo em que as estacas maiores serão preenchidas na tabela (ex: 20 para 20m).</summary>
        public double MajorStationInterval { get; set; } = 20.0;
        /// <summary>Intervalo em que as estacas menores serão preenchidas na tabela (ex: 10 para 10m).</summary>
        public double MinorStationInterval { get; set; } = 10.0;
        /// <summary>Inclui as estacas principais no relatório (geralmente de 20 em 20m).</summary>
        public bool IncludeMajorStations { get; set; } = true;
        /// <summary>Inclui as estacas de detalhamento/menores no relatório.</summary>
        public bool IncludeMinorStations { get; set; } = false;
        /// <summary>Inclui os pontos de geometria horizontal naturais do alinhamento no relatório.</summary>
        public bool IncludeGeometryPoints { get; set; } = true;
        /// <summary>Inclui os pontos de geometria vertical naturais do alinhamento no relatório.</summary>
        public bool IncludeVerticalGeometryPoints { get; set; } = true;
        /// <summary>
        /// Placed between the station's major part and its remainder when a station is written out.
        /// </summary>
        public string StationSeparator { get; set; } = "+";
        /// <summary>
        /// Decimal places of the station remainder; the other *Decimals values work the same way
        /// for their own quantities.
        /// </summary>
        public int StationDecimals { get; set; } = 3;
        
        // ── Opções de Superfície e Malhas ──
        public int ElevationDecimals { get; set; } = 3;
        public int CoordinateDecimals { get; set; } = 4;
        
        // ── Opções de Deslocamento (Projeções) ──
        public int OffsetDecimals { get; set; } = 3;
        
        // ── Ferramentas de Volume ──
        public int AreaDecimals { get; set; } = 2;
        public int VolumeDecimals { get; set; } = 2;

        // ── Propriedades Pré-Formatadas (Usadas pela Interface de Texto Rico) ──
        public string ElevationFormat => $"F{ElevationDecimals}";
        /// <summary>
        /// Standard .NET fixed-point format string, e.g. CoordinateDecimals 4 gives "F4", so 12.3
        /// prints as "12.3000".
        /// </summary>
        public string CoordinateFormat => $"F{CoordinateDecimals}";
        public string OffsetFormat => $"F{OffsetDecimals}";
        public string AreaFormat => $"F{AreaDecimals}";
        public string VolumeFormat => $"F{VolumeDecimals}";

        /// <summary>
        /// Shallow copy; every member is a value type, string or nullable double, so the copy can
        /// be edited without touching the original.
        /// </summary>
        public ReportFormatSettings Clone()
        {
            return (ReportFormatSettings)this.MemberwiseClone();
        }
    }
}
