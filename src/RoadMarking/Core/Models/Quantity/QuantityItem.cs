namespace RoadMarking.Core.Models.Quantity
{
    /// <summary>
    /// Categoria do item para roteamento de cálculo.
    /// </summary>
    public enum QuantityCategory
    {
        /// <summary>
        /// Callers route calculation by this value, so reordering or renaming members changes the
        /// routing.
        /// </summary>
        Longitudinal,
        Transversal,
        Symbol,
        Zebra
    }

    /// <summary>
    /// Representa uma linha da tabela de quantitativos.
    /// </summary>
    public class QuantityItem
    {
        public string ID { get; set; }
        public QuantityCategory Category { get; set; }
        public string Tipo { get; set; }
        /// <summary>
        /// Comprimento, Largura and Area are stored separately. Nothing here keeps Area equal to
        /// their product.
        /// </summary>
        public double Comprimento { get; set; }
        public double Largura { get; set; }
        public string Cadencia { get; set; }
        public double Area { get; set; }
        public string Cor { get; set; }
        public string Material { get; set; }
        public int Quantidade { get; set; }
        public string Situacao { get; set; }
        public bool Tacha { get; set; }

        public QuantityItem()
        {
        }
    }
}
