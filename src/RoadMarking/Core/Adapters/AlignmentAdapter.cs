/*
 * Adapts a Civil 3D alignment to IReferenceAxis, so stations are the alignment's own station
 * range. GetPointAndOffset turns a station and a signed offset into plan X,Y through
 * PointLocation. GetCenterSubCurve samples that same method at zero offset to build a centerline,
 * and GenerateHatchBoundary hands off to BoundaryGenerator, which calls back into
 * GetCenterSubCurve. A null alignment gives zero stations and the origin as the point.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace RoadMarking.Core.Adapters
{
    public class AlignmentAdapter : IReferenceAxis
    {
        private readonly Alignment _alignment;

        public AlignmentAdapter(Alignment alignment)
        {
            _alignment = alignment;
        }

        public double StartStation => _alignment?.StartingStation ?? 0;
        public double EndStation => _alignment?.EndingStation ?? 0;

        public void GetPointAndOffset(double station, double offset, out double x, out double y)
        {
            x = 0; y = 0;
            // The outputs are zeroed first so that every early return or swallowed exception still
            // leaves defined coordinates.
            if (_alignment == null) return;

            // Proteção contra estacas marginalmente fora dos limites base do Civil 3D (causa eRangeError nativo)
            double start = _alignment.StartingStation;
            double end = _alignment.EndingStation;

            // Clampa a estaca dentro do intervalo válido
            if (station < start) station = start;
            if (station > end) station = end;

            try
            {
                _alignment.PointLocation(station, offset, ref x, ref y);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex) when ((int)ex.ErrorStatus == 155)
            {
                // eRangeError: o clamp acima resolve a maioria dos casos.
                // Fallback: tenta deslocar 1mm para estabilizar no limite exato.
                try
                {
                    // After the clamp, a station that was out of range now equals start or end
                    // exactly, so the 0.01 window catches it and the retry moves 0.001 inward. A
                    // range error anywhere else matches neither branch, and the coordinates stay
                    // as they stood.
                    if (Math.Abs(station - end) < 0.01)
                        _alignment.PointLocation(station - 0.001, offset, ref x, ref y);
                    else if (Math.Abs(station - start) < 0.01)
                        _alignment.PointLocation(station + 0.001, offset, ref x, ref y);
                }
                catch { }
            }
            catch { }
        }

        public Curve GetCenterSubCurve(double startSta, double endSta)
        {
            // Transforma o trecho do eixo entre as estacas em uma única Polilinha genérica 2D
            Polyline cPl = new Polyline();
            int vIdx = 0;
            // Samples every 0.1 station. The break drops a sample closer than 0.1 to endSta, so
            // the exact end vertex added below never forms a sliver. Example: 0 to 0.35 gives
            // vertices at 0, 0.1, 0.2 and 0.35.
            for (double s = startSta; s < endSta; s += 0.1)
            {
                if (s > startSta && (endSta - s) < 0.1) break;

                double x, y;
                GetPointAndOffset(s, 0, out x, out y);
                cPl.AddVertexAt(vIdx++, new Autodesk.AutoCAD.Geometry.Point2d(x, y), 0, 0, 0);
            }
            
            double x_end, y_end;
            GetPointAndOffset(endSta, 0, out x_end, out y_end);
            cPl.AddVertexAt(vIdx, new Autodesk.AutoCAD.Geometry.Point2d(x_end, y_end), 0, 0, 0);

            // The polyline is not added to any database, so the caller owns it and must dispose
            // it.
            return cPl;
        }

        public ObjectIdCollection GenerateHatchBoundary(Transaction tr, BlockTableRecord btr, double startSta, double endSta, double rightOffset, double leftOffset)
        {
            return BoundaryGenerator.Generate(this, tr, btr, startSta, endSta, rightOffset, leftOffset);
        }
    }
}
