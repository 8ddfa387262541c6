using System;

namespace RoadMarking.Core.Models
{
    public class QuantityRecord
    {
        public string StrategyName { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Stored in square metres.
        /// </summary>
        public double AreaTotal { get; set; }     // Área projetada em m²
        /// <summary>
        /// Stored in metres.
        /// </summary>
        public double LengthTotal { get; set; }   // Comprimento real pavimentado em metros
        /// <summary>
        /// Stored as a count of units.
        /// </summary>
        public int UnitCount { get; set; }        // Contagem de unidades (SIPs)
        public DateTime CreatedAt { get; set; }
    }
}
