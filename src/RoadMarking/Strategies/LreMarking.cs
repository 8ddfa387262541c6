/*
 * Draws the LRE stop line as one solid hatched rectangle, placed either freely between two picked
 * points or across a Civil 3D alignment at a station. In two-point mode the picked segment is one
 * long side, and the rectangle extends Width along its perpendicular. In alignment mode DashLength
 * sets the lateral extent, and Width sets the extent along the stations. A temporary boundary
 * polyline is hatched and then erased, and its area is kept in a field that CalculateArea returns,
 * so that call must follow Draw.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure;
using System;
using Autodesk.AutoCAD.Colors;

namespace RoadMarking.Strategies
{
    // LRE: Linha de Retenção (Transversal Contínua)
    public class LreMarking : IMarkingStrategy
    {
        /// <summary>
        /// Area of the last rectangle drawn; it is reset at the start of each Draw and read by
        /// CalculateArea.
        /// </summary>
        private double _lastCalculatedArea = 0;
        
        public string Category => "Transversais";
        public string DisplayName => "LRE";
        public string Description => "Linha de Retenção. Indica o local onde o veículo deve parar.";
        
        public string WidthLabel => "Largura da Linha (m):";
        public string DashLengthLabel => "Compr. Transversal (m):";
        public string SpacingLabel => "Não utilizado";
        public string LineSpacingLabel => "Não utilizado";
        
        public double DefaultWidth => 0.40; // Largura padrão estilizada (40 cm)
        public double DefaultDashLength => 3.5; // Comprimento padrão de invasão (3.5 m)
        public double DefaultSpacing => 0.0;
        public double DefaultLineSpacing => 0.0;
        public int DefaultColorIndex => 7;

        public string HelpTitle => "LRE: Linha de Retenção";
        public string HelpDescription => "Linha transversal contínua branca. Indica ao condutor o local limite em que deve imobilizar o veículo em cruzamentos ou paradas obrigatórias.";
        public string HelpHint => "Dica: A LRE é criada na 'Estaca Inicial'. Use o campo 'Traço (t)' como o comprimento da linha (ex: 3.5m) e marque 'Inverter Lados' para desenhá-la para a esquerda do eixo.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedIds = new ObjectIdCollection();
            _lastCalculatedArea = 0;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // One boundary polyline is shared by both modes and is added to the drawing only when
            // it has four vertices.
            Polyline polyline = new Polyline();
            double width = config.Width; 

            try
            {
                // Modo Livre (Por 2 Pontos)
                if (config.Mode == InsertionMode.ByTwoPoints)
                {
                    Logger.Info($"Gerando LRE Livre (Por 2 Pontos).");

                    // Returns nothing only when both picked points are still at the origin.
                    if (config.Point1 == Point3d.Origin && config.Point2 == Point3d.Origin) 
                        return generatedIds;

                    // The perpendicular is the segment direction rotated 90° counter-clockwise,
                    // and InvertSides flips it. E.g. points (0,0) and (4,0) with width 0.4 give
                    // corners (0,0), (4,0), (4,0.4) and (0,0.4).
                    Vector2d lineDir = new Vector2d(config.Point2.X - config.Point1.X, config.Point2.Y - config.Point1.Y).GetNormal();
                    Vector2d perpDir = new Vector2d(-lineDir.Y, lineDir.X);
                    if (config.InvertSides) perpDir = perpDir.Negate();

                    Point2d p1 = new Point2d(config.Point1.X, config.Point1.Y);
                    Point2d p2 = new Point2d(config.Point2.X, config.Point2.Y);
                    Point2d p3 = p2 + perpDir * width;
                    Point2d p4 = p1 + perpDir * width;

                    polyline.AddVertexAt(0, p1, 0, 0, 0);
                    polyline.AddVertexAt(1, p2, 0, 0, 0);
                    polyline.AddVertexAt(2, p3, 0, 0, 0);
                    polyline.AddVertexAt(3, p4, 0, 0, 0);
                }
                else
                {
                    // Modo Por Eixo / Baseado em Estaca
                    Alignment align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                    if (align == null) return generatedIds;

                    // The station is clamped into the alignment range.
                    double station = config.StartStation + config.InitialOffset;
                    if (station < align.StartingStation) station = align.StartingStation;
                    if (station > align.EndingStation) station = align.EndingStation;
                    // The station is then pulled back so that station+width still fits; e.g. end
                    // 100, width 0.4 and station 99.9 become 99.6, but never before the alignment
                    // start.
                    if (station + width > align.EndingStation) station = Math.Max(align.StartingStation, align.EndingStation - width);

                    double length = Math.Max(config.DashLength, 0.1); // Utiliza dash length como comprimento (L) da Retenção
                    double lateralOffset = config.LateralOffset;
                    // The far edge is measured from LateralOffset; e.g. offset 0 and length 3.5
                    // give 3.5, or −3.5 when sides are inverted.
                    double targetOffset = config.InvertSides ? lateralOffset - length : lateralOffset + length;

                    Logger.Info($"Gerando LRE por Eixo na estaca {station:F2}.");

                    double xStart = 0, yStart = 0, xStartEnd = 0, yStartEnd = 0;
                    // Corners go (station, near), (station, far), (offsetStation, far),
                    // (offsetStation, near), so the outline runs around the rectangle without
                    // crossing itself.
                    align.PointLocation(station, lateralOffset, ref xStart, ref yStart);
                    polyline.AddVertexAt(0, new Point2d(xStart, yStart), 0, 0, 0);

                    align.PointLocation(station, targetOffset, ref xStartEnd, ref yStartEnd);
                    polyline.AddVertexAt(1, new Point2d(xStartEnd, yStartEnd), 0, 0, 0);

                    // Fecha a base avançando a largura da linha ao longo da estaca
                    double offsetStation = Math.Min(station + width, align.EndingStation);

                    double xOffsetEnd = 0, yOffsetEnd = 0, xOffsetStart = 0, yOffsetStart = 0;
                    align.PointLocation(offsetStation, targetOffset, ref xOffsetEnd, ref yOffsetEnd);
                    polyline.AddVertexAt(2, new Point2d(xOffsetEnd, yOffsetEnd), 0, 0, 0);

                    align.PointLocation(offsetStation, lateralOffset, ref xOffsetStart, ref yOffsetStart);
                    polyline.AddVertexAt(3, new Point2d(xOffsetStart, yOffsetStart), 0, 0, 0);
                }

                polyline.Closed = true;

                // Each branch adds exactly four vertices when it reaches this point.
                if (polyline.NumberOfVertices == 4)
                {
                    // The area is read from the boundary before it is erased.
                    _lastCalculatedArea += polyline.Area;
                    
                    btr.AppendEntity(polyline);
                    tr.AddNewlyCreatedDBObject(polyline, true);

                    // Converte em Hatch Sólido
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0.0;
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)DefaultColorIndex); // Branco
                    
                    // The pattern name comes from config, while the colour is fixed to
                    // DefaultColorIndex.
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                    
                    ObjectIdCollection boundaryIds = new ObjectIdCollection { polyline.ObjectId };
                    hatch.AppendLoop(HatchLoopTypes.Default, boundaryIds);
                    hatch.EvaluateHatch(true);

                    // The boundary is erased after the hatch is evaluated, and only the hatch ID
                    // is returned.
                    polyline.Erase();
                    generatedIds.Add(hatch.ObjectId);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LRE", ex);
                // Rethrows after logging so the caller still sees the failure.
                throw; 
            }

            return generatedIds;
        }

        /// <summary>
        /// Returns the area stored by the latest Draw; the arguments are not used.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
