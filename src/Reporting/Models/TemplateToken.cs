namespace Reporting.Models
{
    /// <summary>
    /// Representa um campo dinâmico disponível para os relatórios.
    /// </summary>
    public class TemplateToken
    {
        /// <summary>
        /// Categoria à qual o token pertence (Ex: Alinhamentos, Superfícies, Atributos Dinâmicos)
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Grupo interno na árvore (Ex: Identificação, Estacionamento)
        /// </summary>
        public string Group { get; set; } = "";

        /// <summary>
        /// O nome amigável exibido na árvore da UI (Ex: '{{Estaca}}')
        /// </summary>
        public string Label { get; set; } = "";

        /// <summary>
        /// A string técnica que é injetada no texto (Ex: '{{Estaca}}')
        /// </summary>
        public string Macro { get; set; } = "";
    }
}
