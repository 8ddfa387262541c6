using System.Collections.Generic;
using RoadMarking.Core.Models.Quantity;

namespace RoadMarking.Core.Interfaces
{
    /// <summary>
    /// Contrato para exportação de tabelas.
    /// </summary>
    public interface ITableExporter
    {
        /// <summary>
        /// The fields setting decides which QuantityItem columns are written.
        /// </summary>
        void Export(string title, string style, List<QuantityItem> items, QuantityFieldSettings fields);
    }
}
