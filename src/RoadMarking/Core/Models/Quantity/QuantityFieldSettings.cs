/*
 * Holds one show-or-hide flag for each report column, named after the QuantityItem fields that
 * ITableExporter.Export receives alongside it; every flag starts true, so a new instance shows all
 * columns.
 */
namespace RoadMarking.Core.Models.Quantity
{
    /// <summary>
    /// Configura quais campos serão exibidos na tabela de relatório.
    /// </summary>
    public class QuantityFieldSettings
    {
        /// <summary>
        /// QuantityItem.Category has no matching flag here.
        /// </summary>
        public bool ShowID { get; set; } = true;
        public bool ShowTipo { get; set; } = true;
        public bool ShowComprimento { get; set; } = true;
        public bool ShowLargura { get; set; } = true;
        public bool ShowCadencia { get; set; } = true;
        public bool ShowArea { get; set; } = true;
        public bool ShowCor { get; set; } = true;
        public bool ShowMaterial { get; set; } = true;
        public bool ShowQuantidade { get; set; } = true;
        public bool ShowSituacao { get; set; } = true;
        public bool ShowTacha { get; set; } = true;
    }
}
