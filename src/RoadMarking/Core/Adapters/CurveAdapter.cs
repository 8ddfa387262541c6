/*
 * Adapts an AutoCAD curve, including a Civil 3D feature line, to IReferenceAxis by treating a
 * station as the distance from the curve's start. Stations therefore run from 0 to the length
 * stored at construction. GetPointAndOffset finds the point and tangent at that distance and moves
 * sideways along the normal. GetCenterSubCurve returns the stretch between two stations, either as
 * a natively split and cloned piece or as a sampled polyline, and BoundaryGenerator offsets that
 * stretch into a hatch outline.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RoadMarking.Core.Adapters
{
    public class CurveAdapter : IReferenceAxis
    {
        private readonly Curve _curve;
        /// <summary>
        /// This is the upper station reported by EndStation and used to clamp GetCenterSubCurve. If
        /// the distance lookup throws, the fixed 10000.0 below is stored instead.
        /// </summary>
        private readonly double _length;

        public CurveAdapter(Curve curve)
        {
            _curve = curve;
            // Civil 3D FeatureLines and AutoCAD Curves have different length calculations
            if (curve is Autodesk.Civil.DatabaseServices.FeatureLine fl)
            {
                // Feature lines use their 3D length as the station range, matching distance lookups.
                _length = fl.Length3D;
                return;
            }

            try
            {
                _length = curve.GetDistanceAtParameter(curve.EndParam);
            }
            catch
            {
                _length = 10000.0;
            }
        }

        public double StartStation => 0;
        public double EndStation => _length;

        public void GetPointAndOffset(double station, double offset, out double x, out double y)
        {
            // The clamp uses the live curve length.
            double maxDist = _curve.GetDistanceAtParameter(_curve.EndParam);
            if (station < 0) station = 0;
            if (station > maxDist) station = maxDist;

            try
            {
                double param = _curve.GetParameterAtDistance(station);
                Point3d pt = _curve.GetPointAtParameter(param);
                Vector3d tangent = _curve.GetFirstDerivative(param);

                // Normal offset (Clockwise +90deg rotation from tangent to drive right):
                // Tangent Vector: (dx, dy, 0). Cross Product with Z-Axis (0,0,1).
                Vector3d normal = tangent.CrossProduct(Vector3d.ZAxis).GetNormal();
                // Crossing the tangent with +Z gives (dy, -dx, 0). Example: a tangent of (1, 0, 0)
                // yields (0, -1, 0), so a positive offset moves south, to the right of eastward
                // travel.
                Point3d offsetPt = pt + normal * offset;

                x = offsetPt.X;
                y = offsetPt.Y;
            }
            catch (Exception ex)
            {
                // On failure, the point on the curve itself is returned, without the offset.
                RoadMarking.Infrastructure.Logger.Warning($"[CurveAdapter] Fallback ativado na estaca {station}: {ex.Message}");
                Point3d fallback = _curve.GetPointAtDist(station);
                x = fallback.X;
                y = fallback.Y;
            }
        }

        public Curve GetCenterSubCurve(double startSta, double endSta)
        {
            // Clamping to 0 and the stored length keeps the later distance lookups inside the
            // curve.
            startSta = Math.Max(0, startSta);
            endSta = Math.Min(_length, endSta);

            // Splines, feature lines and other types are rebuilt as a polyline of straight
            // segments. Polylines, lines and arcs are cut natively below, so their arcs are kept.
            if (!(_curve is Polyline) && !(_curve is Line) && !(_curve is Arc))
            {
                // Criar central polyline exata com base em amostras de arco
                Polyline cPl = new Polyline();
                // Sample stations are the start, every 0.1 after it while at least 0.1 short of
                // endSta, and the vertex stations found below. Example: 0 to 0.35 keeps 0, 0.1 and
                // 0.2 and skips 0.3.
                List<double> stations = new List<double> { startSta };
                
                // Inclui pontos em intervalos de 0.1m
                for (double s = startSta + 0.1; s < endSta; s += 0.1)
                {
                    if ((endSta - s) >= 0.1) stations.Add(s);
                }

                // Inclui VÉRTICES NATIVOS da curva (arestas duras do spline/faixa original)
                try
                {
                    double pStart = _curve.GetParameterAtDistance(startSta);
                    double pEnd = _curve.GetParameterAtDistance(endSta);
                    // Integer parameters inside the range are taken as native vertices. Each is
                    // kept only if it lies more than 0.05 past the start and 0.1 before the end.
                    // Any failure here leaves just the regular samples.
                    int iStart = (int)Math.Ceiling(pStart);
                    int iEnd = (int)Math.Floor(pEnd);
                    for (int i = iStart; i <= iEnd; i++)
                    {
                        double vSta = _curve.GetDistanceAtParameter(i);
                        if (vSta > startSta + 0.05 && vSta < endSta - 0.1)
                            stations.Add(vSta);
                    }
                }
                catch { }

                // The vertex stations were appended after the samples, so sorting restores
                // distance order.
                stations.Sort();

                int vIdx = 0;
                foreach (double s in stations)
                {
                    Point3d pt = _curve.GetPointAtDist(s);
                    Point2d p2 = new Point2d(pt.X, pt.Y);
                    
                    // Evita vértices duplicados se estão muito próximos
                    if (vIdx > 0 && cPl.GetPoint2dAt(vIdx - 1).GetDistanceTo(p2) <= 0.05) continue;
                    
                    cPl.AddVertexAt(vIdx++, p2, 0, 0, 0);
                }

                // The exact end is appended without the spacing check, and the 0.1 margins above
                // keep it apart along the curve.
                Point3d endPt = _curve.GetPointAtDist(endSta);
                cPl.AddVertexAt(vIdx, new Point2d(endPt.X, endPt.Y), 0, 0, 0);
                
                return cPl;
            }

            // Usar GetSplitCurves requer parâmetros exatos (doubles)
            try
            {
                // A range covering the whole curve, within 0.001 at each end, returns a plain
                // clone with no split.
                if (startSta <= 0.001 && endSta >= _length - 0.001)
                    return _curve.Clone() as Curve;

                DoubleCollection parameters = new DoubleCollection();
                // Only cut points inside the curve are passed, so a range touching one end gives
                // two pieces and an interior range gives three. Example: on a curve of length 100,
                // the range 20 to 60 cuts at both distances, and the mid-point target is at 40.
                if (startSta > 0.001) parameters.Add(_curve.GetParameterAtDistance(startSta));
                if (endSta < _length - 0.001) parameters.Add(_curve.GetParameterAtDistance(endSta));

                DBObjectCollection parts = _curve.GetSplitCurves(parameters);
                
                Point3d targetMid = _curve.GetPointAtDist(startSta + (endSta - startSta) / 2);

                foreach (Curve obj in parts)
                {
                    // The wanted piece is the one passing within 0.01 of the range's mid-point; if
                    // none does, the first piece is used. Whichever is chosen is cloned before all
                    // split pieces are disposed, so the caller owns an independent curve.
                    Point3d closest = obj.GetClosestPointTo(targetMid, false);
                    if (closest.DistanceTo(targetMid) < 0.01)
                    {
                        Curve returnedObj = obj.Clone() as Curve;
                        foreach (DBObject part in parts) part.Dispose();
                        return returnedObj;
                    }
                }
                
                // Fallback padrao
                Curve fallback = parts[0].Clone() as Curve;
                foreach (DBObject part in parts) part.Dispose();
                return fallback;
            }
            catch
            {
                // GetCenterSubCurve falhou no split nativo: cai para discretização por polilinha
                Polyline gPl = new Polyline();
                int vIdx = 0;
                // Uses a coarser 0.5 step with the same end rule as above: no sample closer than
                // 0.1 to endSta, then the exact end.
                for (double s = startSta; s < endSta; s += 0.5)
                {
                    if (s > startSta && (endSta - s) < 0.1) break;

                    Point3d pt = _curve.GetPointAtDist(s);
                    gPl.AddVertexAt(vIdx++, new Point2d(pt.X, pt.Y), 0, 0, 0);
                }
                Point3d end = _curve.GetPointAtDist(endSta);
                gPl.AddVertexAt(vIdx, new Point2d(end.X, end.Y), 0, 0, 0);

                return gPl;
            }
        }

        public ObjectIdCollection GenerateHatchBoundary(Transaction tr, BlockTableRecord btr, double startSta, double endSta, double rightOffset, double leftOffset)
        {
            return BoundaryGenerator.Generate(this, tr, btr, startSta, endSta, rightOffset, leftOffset);
        }
    }
}
