namespace FenlaTix.Tools.TableExport
{
    /// <summary>
    /// Estratégia de exportação — recebe TableModel genérico, não DX/EX.
    /// </summary>
    public interface ITableExportStrategy
    {
        string FormatId { get; }
        string DefaultExtension { get; }
        /// <summary>
        /// Takes only the generic TableModel, never the entity it came from.
        /// </summary>
        void Export(TableModel model, string outputPath);
    }
}
