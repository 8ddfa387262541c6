using Autodesk.AutoCAD.DatabaseServices;
using RoadMarking.Core.Models;

namespace RoadMarking.Core.Interfaces
{
    /// <summary>
    /// Interface para estratégias de desenho de marcações.
    /// </summary>
    public interface IMarkingStrategy
    {
        string Category { get; }
        string DisplayName { get; }
        string Description { get; }

        int DefaultColorIndex { get; }
        string DefaultColorName { get; }
        string DefaultMaterial { get; }

        string HelpTitle { get; }
        string HelpDescription { get; }
        string HelpHint { get; }

        string WidthLabel { get; }
        string DashLengthLabel { get; }
        string SpacingLabel { get; }
        string LineSpacingLabel { get; }

        double DefaultWidth { get; }
        double DefaultDashLength { get; }
        double DefaultSpacing { get; }
        double DefaultLineSpacing { get; }

        /// <summary>
        /// Desenha as linhas/formas na planta.
        /// </summary>
        /// <param name="tr">Transação ativa.</param>
        /// <param name="alignmentId">ObjectId do alinhamento Civil3D.</param>
        /// <param name="config">Parâmetros paramétricos.</param>
        /// <returns>IDs dos objetos gerados.</returns>
        ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config);

        /// <summary>
        /// Calcula a área dos objetos gerados.
        /// </summary>
        double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects);
    }
}
