/*
 * Creates a retention line as a closed four-vertex polyline filled with a hatch, either between
 * two picked points or at a station of a Civil 3D alignment. In two-point mode the picked segment
 * is the line and its thickness grows to one side; in station mode the length runs across the
 * alignment as offsets and the thickness runs along the stationing. The polyline area is stored on
 * the instance, so CalculateArea returns the value from the last Draw. Exceptions during
 * construction are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;

namespace RoadMarking.Strategies.Transversais
{
    public class LreMarking : IMarkingStrategy
    {
        public string Category => "Transversais";
        public string DisplayName => "LRE";
        public string Description => "Linha de Retenção. Indica o local onde o veículo deve parar.";
        
        // UI Properties
        public string WidthLabel => "Largura Linha (m):";
        public string DashLengthLabel => "Compr. (m):";
        public string SpacingLabel => "Não utilizado"; 
        public string LineSpacingLabel => "Não utilizado"; 
        
        // Defaults
        public double DefaultWidth => 0.40; // Dimensão Y (Espessura visual da retenção)
        public double DefaultDashLength => 3.50; // Dimensão X (Comprimento da retenção)
        public double DefaultSpacing => 0;
        public double DefaultLineSpacing => 0;
        public int DefaultColorIndex => 7; // Branca
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        // Help Content
        public string HelpTitle => "LRE: Linha de Retenção";
        public string HelpDescription => "Linha transversal contínua branca. Indica ao condutor o local limite em que deve imobilizar o veículo em cruzamentos ou paradas obrigatórias.";
        public string HelpHint => "Dica: A LRE é criada na 'Estaca Inicial'. Use o campo 'Traço (t)' como o comprimento da linha (ex: 3.5m) e marque 'Inverter Lados' para desenhá-la para a esquerda do eixo.";

        /// <summary>
        /// Area of the polyline from the last Draw; reset at the start of each call.
        /// </summary>
        private double _lastCalculatedArea = 0.0;

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            List<Curve> boundaries = new List<Curve>();
            if (config.BoundaryIds != null)
            {
                foreach (ObjectId bId in config.BoundaryIds)
                {
                    if (bId != ObjectId.Null)
                    {
                        var curve = tr.GetObject(bId, OpenMode.ForRead) as Curve;
                        if (curve != null) boundaries.Add(curve);
                    }
                }
            }

            var collection = new ObjectIdCollection();
            _lastCalculatedArea = 0.0;

            // Polyline and hatch both go into the working database's current space.
            var btr = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Construção manual do retângulo
            var poly = new Polyline();
            poly.ColorIndex = config.ColorIndex;

            // w is the thickness in both modes: perpendicular to the picked segment in two-point
            // mode, along the stationing in station mode.
            double w = config.Width;   // dimensão Y (espessura no eixo)

            try
            {
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    // Modo Livre: constrói direto dos 2 pontos, sem consultar o eixo Civil
                    Logger.Info("Gerando LRE Livre (Por 2 Pontos).");

                    // Both points at the origin are treated as unset and produce nothing.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin)
                        return collection;

                    // The line length is the distance between the picked points; DashLength is not
                    // read in this mode.
                    Vector2d dir = new Vector2d(
                        config.Point2.X - config.Point1.X,
                        config.Point2.Y - config.Point1.Y).GetNormal();

                    // Perpendicular à direção: se InvertSides, inverte
                    Vector2d perp = new Vector2d(-dir.Y, dir.X);
                    if (config.InvertSides) perp = perp.Negate();

                    // Calcula vetor offset combinando Inicial (AFASTAMENTO DO EIXO) e Meio
                    Vector2d offsetVec = perp * config.InitialOffset;
                    if (config.DrawInMiddle)
                    {
                        // Pulling back half of w centres the thickness on the offset line.
                        offsetVec -= perp * (w / 2.0);
                    }

                    Point2d start = new Point2d(config.Point1.X, config.Point1.Y) + offsetVec;
                    Point2d end = new Point2d(config.Point2.X, config.Point2.Y) + offsetVec;

                    // Retângulo: P_start → P_end → P_end+perp → P_start+perp
                    Point2d p4 = end + perp * w;
                    Point2d p3 = start + perp * w;

                    poly.AddVertexAt(0, start, 0, 0, 0);
                    poly.AddVertexAt(1, end, 0, 0, 0);
                    poly.AddVertexAt(2, p4, 0, 0, 0);
                    poly.AddVertexAt(3, p3, 0, 0, 0);
                }
                else
                {
                    // Modo Eixo (Por Estaca)
                    var alg = tr.GetObject(alignmentId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                    if (alg == null) return collection;

                    // Estaca inicial com offset, clamped dentro do eixo
                    double startStation = config.StartStation + config.InitialOffset;
                    if (startStation < alg.StartingStation) startStation = alg.StartingStation;
                    if (startStation > alg.EndingStation) startStation = alg.EndingStation;
                    // The start is clamped into the alignment, then pulled back so the thickness
                    // fits; e.g. an alignment from 0 to 100 with start 99.8 and w 0.4 moves the
                    // start to 99.6, and an alignment shorter than w starts at its first station.
                    if (startStation + w > alg.EndingStation) startStation = Math.Max(alg.StartingStation, alg.EndingStation - w);

                    // O campo Traço (t) define a extensão lateral da linha a partir do
                    // afastamento lateral, para a direita ou, com Inverter Lados, para a esquerda.
                    double xLen = Math.Max(config.DashLength, 0.1); // tamanho do traço (t)
                    
                    double startOffset = config.LateralOffset;
                    double endOffset = config.InvertSides ? (startOffset - xLen) : (startOffset + xLen);

                    Logger.Info($"Gerando LRE por Eixo na estaca {startStation:F2}.");

                    double ex1 = 0, ey1 = 0, ex2 = 0, ey2 = 0, ex3 = 0, ey3 = 0, ex4 = 0, ey4 = 0;

                    // PointLocation turns a station and signed offset into plan coordinates; the
                    // four corners pair the two stations with the two offsets, so on a curve the
                    // edges are straight chords between them.
                    alg.PointLocation(startStation, startOffset, ref ex1, ref ey1);
                    poly.AddVertexAt(0, new Point2d(ex1, ey1), 0, 0, 0);

                    alg.PointLocation(startStation, endOffset, ref ex2, ref ey2);
                    poly.AddVertexAt(1, new Point2d(ex2, ey2), 0, 0, 0);

                    // The thickness runs along the stationing and is cut at the alignment end,
                    // which only an alignment shorter than the thickness reaches.
                    double endStation = Math.Min(startStation + w, alg.EndingStation);
                    alg.PointLocation(endStation, endOffset, ref ex3, ref ey3);
                    poly.AddVertexAt(2, new Point2d(ex3, ey3), 0, 0, 0);

                    alg.PointLocation(endStation, startOffset, ref ex4, ref ey4);
                    poly.AddVertexAt(3, new Point2d(ex4, ey4), 0, 0, 0);
                }

                poly.Closed = true;

                // Both branches add exactly four vertices, so any polyline reaching here is stored
                // and hatched.
                if (poly.NumberOfVertices == 4)
                {
                    // The area is read from the closed polyline before it is added to the
                    // database.
                    _lastCalculatedArea += poly.Area;

                    btr.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);

                    var hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
                    hatch.Elevation = 0.0;
                    hatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)config.ColorIndex);
                    // The fill pattern comes from config.HatchPattern rather than being fixed.
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                    var loopIds = new ObjectIdCollection();
                    loopIds.Add(poly.ObjectId);
                    hatch.AppendLoop(HatchLoopTypes.Default, loopIds);

                    hatch.EvaluateHatch(true);

                    // Polyline id first, then hatch id.
                    collection.Add(poly.ObjectId);
                    collection.Add(hatch.ObjectId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"ERRO FATAL NA CONSTRUÇÃO DA LRE", ex);
                // Rethrowing passes the failure to the caller after it is logged.
                throw;
            }

            return collection;
        }

        /// <summary>
        /// Ignores both arguments and returns the area stored by the last Draw; zero before the
        /// first call or after an early return.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
