/*
 * Computes an alignment's notable points for a report. It adds start and end points, one point at
 * each boundary between consecutive geometry sub-entities (labelled by the pair of types), and PI
 * vertices found by intersecting consecutive line tangents. All reads happen in one transaction on
 * the database captured at construction. Points whose stations round to the same four decimals are
 * merged into one, with a PI preferred, and the result is sorted by station.
 */
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Reporting.Civil3D.Services
{
    /// <summary>
    /// INÍCIO and FINAL mark the two ends of the alignment. Other covers any sub-entity pair that
    /// DetermineTransitionType does not map.
    /// </summary>
    public enum NotablePointType { INÍCIO, FINAL, PC, PT, PRC, PI, TS, SC, CS, ST, SPI, CPI, ECC, Other }

    public class AlignmentGeometryPointsService
    {
        /// <summary>
        /// Captured once from the document that is active when the service is built. Later calls
        /// keep reading that drawing even if another document becomes active.
        /// </summary>
        private readonly Autodesk.AutoCAD.DatabaseServices.Database _db;

        public AlignmentGeometryPointsService()
        {
            _db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        }

        /// <summary>
        /// Throws InvalidOperationException when the id does not open as an Alignment. Otherwise it
        /// returns points ordered by station, with duplicate rounded stations removed.
        /// </summary>
        public List<AlignmentNotablePoint> ExtractGeometryPoints(Autodesk.AutoCAD.DatabaseServices.ObjectId alignmentId)
        {
            var points = new List<AlignmentNotablePoint>();

            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var alignment = tr.GetObject(alignmentId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Alignment;
                if (alignment == null) throw new System.InvalidOperationException("ObjectId inválido para alinhamento.");

                points.Add(BuildEdgePoint(alignment, alignment.StartingStation, true));

                // subEntities holds the station range and type of every sub-entity. arcEntities
                // holds only line sub-entities longer than 0.001, together with their start and
                // end coordinates, which feed the PI intersection step.
                var subEntities = new List<(double Start, double End, AlignmentSubEntityType Type)>();
                var arcEntities = new List<(double Start, double End, Autodesk.AutoCAD.Geometry.Point3d Ts, Autodesk.AutoCAD.Geometry.Point3d St)>();

                foreach (AlignmentEntity ent in alignment.Entities)
                {
                    for (int i = 0; i < ent.SubEntityCount; i++)
                    {
                        var subEnt = ent[i];
                        subEntities.Add((subEnt.StartStation, subEnt.EndStation, subEnt.SubEntityType));

                        // Lines of 0.001 or less are left out because their two end coordinates
                        // would be nearly equal and would give no usable direction for
                        // intersecting.
                        if (subEnt.SubEntityType == AlignmentSubEntityType.Line && subEnt.EndStation - subEnt.StartStation > 0.001)
                        {
                            var start = GetCoordinateAtStation(alignment, subEnt.StartStation);
                            var end = GetCoordinateAtStation(alignment, subEnt.EndStation);
                            arcEntities.Add((subEnt.StartStation, subEnt.EndStation, start, end));
                        }
                    }
                }

                // Sorting by start station puts each pair i and i+1 next to each other along the
                // alignment, and both loops below depend on that order.
                subEntities = subEntities.OrderBy(s => s.Start).ToList();
                arcEntities = arcEntities.OrderBy(t => t.Start).ToList();

                // With n sub-entities this yields n-1 points, each placed at the earlier
                // sub-entity's end station. For example, a Line ending at 120.5 followed by an Arc
                // gives a PC at 120.5, with its coordinate taken at zero offset.
                for (int i = 0; i < subEntities.Count - 1; i++)
                {
                    var current = subEntities[i];
                    var next = subEntities[i + 1];

                    double transitionStation = current.End;
                    var type = DetermineTransitionType(current.Type, next.Type);
                    
                    points.Add(new AlignmentNotablePoint
                    {
                        Type = type,
                        RawTypeName = $"{current.Type} -> {next.Type}",
                        Station = transitionStation,
                        StationFormatted = transitionStation.ToString(),
                        Coordinate = GetCoordinateAtStation(alignment, transitionStation)
                    });
                }

                // Consecutive line tangents are extended as infinite lines and intersected. They
                // may have an arc or spiral between them. Parallel pairs produce no PI.
                for (int i = 0; i < arcEntities.Count - 1; i++)
                {
                    var currentArc = arcEntities[i];
                    var nextArc = arcEntities[i + 1];

                    var intersection = CalculateIntersection(currentArc.Ts, currentArc.St, nextArc.Ts, nextArc.St);
                    
                    if (intersection.HasValue)
                    {
                        // Calcula distância bruta do vértice ao ST de ré
                        double distToPI = currentArc.St.DistanceTo(intersection.Value);
                        
                        // Checa o sentido do vetor para subtrair se o vértice estiver antes do ponto final
                        bool isForward = (currentArc.St.X - currentArc.Ts.X) * (intersection.Value.X - currentArc.St.X) + 
                                         (currentArc.St.Y - currentArc.Ts.Y) * (intersection.Value.Y - currentArc.St.Y) >= 0;

                        // A negative dot product means the vertex lies behind the earlier
                        // tangent's end point. For example, if the tangent ends at station 200, a
                        // vertex 15 ahead gives 215 and a vertex 15 behind gives 185.
                        if (!isForward)
                            distToPI = -distToPI;

                        // This station is measured along the prolonged tangent, not along the
                        // curve, so it can differ from the projected realStation.
                        double extendedStation = currentArc.End + distToPI;

                        // Mapeia o X,Y calculado diretamente de volta para o StationOffset e pega a estaca REAL terminal de ré
                        double realStation = 0;
                        // StationOffset projects the vertex back onto the alignment. If it throws,
                        // the extended station is used instead and realOffset is ignored.
                        double realOffset = 0;
                        try
                        {
                            alignment.StationOffset(intersection.Value.X, intersection.Value.Y, ref realStation, ref realOffset);
                        }
                        catch 
                        {
                            realStation = extendedStation; // fallback
                        }

                        points.Add(new AlignmentNotablePoint
                        {
                            Type = NotablePointType.PI,
                            RawTypeName = "PI Vertex",
                            Station = realStation,
                            StationFormatted = realStation.ToString(),
                            ExtendedStation = extendedStation,
                            ExtendedStationFormatted = extendedStation.ToString(),
                            Coordinate = intersection.Value
                        });
                    }
                }

                // The order of additions does not matter, because the list is re-sorted by station
                // after deduplication.
                points.Add(BuildEdgePoint(alignment, alignment.EndingStation, false));
                tr.Commit();
            }

            // The dedup key is the station rounded to 4 decimals. Within a group a PI wins, and
            // otherwise the first point added is kept, since OrderByDescending is a stable sort.
            // For example, a PC at 350.00002 and a PI at 350.00004 both round to 350.0000, and
            // only the PI remains.
            var unique = points.GroupBy(p => Math.Round(p.Station, 4))
                               .Select(g => g.OrderByDescending(p => p.Type == NotablePointType.PI ? 1 : 0).First())
                               .OrderBy(p => p.Station)
                               .ToList();

            return unique;
        }

        /// <summary>
        /// Intersects two infinite lines, each through two points, by writing them as a·x + b·y = c
        /// and applying Cramer's rule, and ignores Z. For example, (0,0)-(10,0) and (5,-5)-(5,5)
        /// give a1=0, b1=-10, c1=0, a2=10, b2=0, c2=50 and det=100. That yields x=500/100=5 and
        /// y=0, so the result is (5,0,0).
        /// </summary>
        private Autodesk.AutoCAD.Geometry.Point3d? CalculateIntersection(
            Autodesk.AutoCAD.Geometry.Point3d p1, 
            Autodesk.AutoCAD.Geometry.Point3d p2, 
            Autodesk.AutoCAD.Geometry.Point3d p3, 
            Autodesk.AutoCAD.Geometry.Point3d p4)
        {
            double a1 = p2.Y - p1.Y;
            double b1 = p1.X - p2.X;
            double c1 = a1 * p1.X + b1 * p1.Y;

            double a2 = p4.Y - p3.Y;
            double b2 = p3.X - p4.X;
            double c2 = a2 * p3.X + b2 * p3.Y;

            double determinant = a1 * b2 - a2 * b1;

            // Tolerância de 1e-6 para evitar vetores paralelos/coincidentes geometricamente anormalmente extensos (como em raios de 1000+m)
            if (Math.Abs(determinant) < 1e-6)
            {
                // The determinant equals the product of both segment lengths times the sine of the
                // angle between them. The 1e-6 threshold is therefore an absolute value, not an
                // angle tolerance.
                return null; 
            }

            double x = (b2 * c1 - b1 * c2) / determinant;
            double y = (a1 * c2 - a2 * c1) / determinant;

            return new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0);
        }

        /// <summary>
        /// Line-&gt;Line is labelled PI, the same type as computed vertices, so it wins ties in the
        /// dedup step. Any pair not listed, such as Spiral-&gt;Spiral, returns Other.
        /// </summary>
        private NotablePointType DetermineTransitionType(AlignmentSubEntityType fromType, AlignmentSubEntityType toType)
        {
            if (fromType == AlignmentSubEntityType.Line && toType == AlignmentSubEntityType.Arc) return NotablePointType.PC;
            if (fromType == AlignmentSubEntityType.Arc && toType == AlignmentSubEntityType.Line) return NotablePointType.PT;
            if (fromType == AlignmentSubEntityType.Line && toType == AlignmentSubEntityType.Spiral) return NotablePointType.TS;
            if (fromType == AlignmentSubEntityType.Spiral && toType == AlignmentSubEntityType.Arc) return NotablePointType.SC;
            if (fromType == AlignmentSubEntityType.Arc && toType == AlignmentSubEntityType.Spiral) return NotablePointType.CS;
            if (fromType == AlignmentSubEntityType.Spiral && toType == AlignmentSubEntityType.Line) return NotablePointType.ST;
            if (fromType == AlignmentSubEntityType.Arc && toType == AlignmentSubEntityType.Arc) return NotablePointType.PRC;
            
            if (fromType == AlignmentSubEntityType.Line && toType == AlignmentSubEntityType.Line) return NotablePointType.PI; // Vértice sem raio ou transição padrão
            
            return NotablePointType.Other;
        }

        /// <summary>
        /// Returns the point at zero offset. If PointLocation throws, the result is (0,0,0), so a
        /// zero coordinate can mean either the origin or a failed lookup.
        /// </summary>
        private Autodesk.AutoCAD.Geometry.Point3d GetCoordinateAtStation(Alignment alignment, double station)
        {
            double x = 0, y = 0;
            try { alignment.PointLocation(station, 0, ref x, ref y); } catch { }
            return new Autodesk.AutoCAD.Geometry.Point3d(x, y, 0);
        }

        /// <summary>
        /// The label depends only on isStart, and the coordinate uses the same fallback to the
        /// origin as GetCoordinateAtStation.
        /// </summary>
        private AlignmentNotablePoint BuildEdgePoint(Alignment alignment, double station, bool isStart)
        {
            return new AlignmentNotablePoint
            {
                Type = isStart ? NotablePointType.INÍCIO : NotablePointType.FINAL,
                RawTypeName = isStart ? "INÍCIO" : "FINAL",
                Station = station,
                StationFormatted = station.ToString(),
                Coordinate = GetCoordinateAtStation(alignment, station)
            };
        }
    }
}
