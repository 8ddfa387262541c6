using System.Collections.Generic;
using FenlaTix.Tools.SurfaceReport.Model;
namespace FenlaTix.Tools.SurfaceReport.Strategies.Export
{
    /// <summary>
    /// Contrato de exportação do relatório para um formato de arquivo.
    /// </summary>
    public interface IReportExporterStrategy
    {
        /// <summary>Nome legível do formato (ex: "Excel", "PDF").</summary>
        string Format { get; }

        /// <summary>Exporta o relatório resolvido para o caminho especificado.</summary>
        void Export(
            ReportTemplate template,
            string outputPath,
            IDictionary<string, string> resolvedValues);
    }
}
