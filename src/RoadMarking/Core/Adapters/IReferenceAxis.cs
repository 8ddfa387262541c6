using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RoadMarking.Core.Adapters
{
    /// <summary>
    /// Interface de Adaptação Abstrata para qualquer Eixo.
    /// Traduz o Parâmetro Distância-com-Offset de forma mista.
    /// </summary>
    public interface IReferenceAxis
    {
        /// <summary>
        /// Stations are in curve length units. Implementations clamp out-of-range stations instead
        /// of throwing.
        /// </summary>
        double StartStation { get; }
        double EndStation { get; }

        /// <summary>
        /// A positive offset places the point to the right of the axis direction, and a zero offset
        /// gives the centreline.
        /// </summary>
        void GetPointAndOffset(double station, double offset, out double x, out double y);
        
        /// <summary>
        /// Gera a "Curve" central característica entre Stations para servir de core do gerador de bordas.
        /// </summary>
        Curve GetCenterSubCurve(double startSta, double endSta);

        /// <summary>
        /// Cria o contorno do Hatch entre duas estacas, aplicando os offsets direto pelo motor nativo.
        /// </summary>
        ObjectIdCollection GenerateHatchBoundary(Transaction tr, BlockTableRecord btr, double startSta, double endSta, double rightOffset, double leftOffset);
    }
}
