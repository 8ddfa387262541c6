using System.Windows.Documents;

namespace FenlaTix.Tools.SurfaceReport.Model
{
    /// <summary>
    /// A named rich-text template, tied to one surface type.
    /// </summary>
    public sealed class ReportTemplate
    {
        public string Name { get; set; } = "Novo Template";

        // ex: "TinSurface" ou "TinVolumeSurface" (identifica o “tipo”)
        public string SurfaceType { get; set; } = "TinSurface";

        // Conteúdo rico do template
        public FlowDocument Document { get; set; } = new FlowDocument();
    }
}
