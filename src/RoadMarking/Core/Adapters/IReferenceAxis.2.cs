using Autodesk.AutoCAD.DatabaseServices;

namespace RoadMarking.Core.Adapters
{
    /// <summary>
    /// Abstração para eixos de referência.
    /// </summary>
    public interface IReferenceAxis
    {
        double StartStation { get; }
        double EndStation { get; }

        /// <summary>
        /// Converte uma estaca e offset para coordenadas cartesianas X, Y.
        /// </summary>
        void GetPointAndOffset(double station, double offset, out double x, out double y);

        /// <summary>
        /// Returns the part of the centre line between the two stations.
        /// </summary>
        Curve GetCenterSubCurve(double startSta, double endSta);
        
        /// <summary>
        /// Builds hatch boundaries in btr inside the given transaction and returns their ids. The
        /// transaction belongs to the caller, who commits it.
        /// </summary>
        ObjectIdCollection GenerateHatchBoundary(
            Transaction tr,
            BlockTableRecord btr,
            double startSta,
            double endSta,
            double rightOffset,
            double leftOffset);
    }
}
