/*
 * Draws the LMS-2 dashed lane line along a Civil 3D alignment. Each dash is a closed polyline: it
 * runs along the left edge offset and back along the right edge offset, sampled every metre so
 * that it follows curves. All dash polylines become boundary loops of one shared hatch, and they
 * are erased once the hatch is evaluated. The summed dash area is stored in a field during Draw,
 * so CalculateArea only returns a meaningful value after Draw has run.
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
    // LMS-2: Linha Branca Seccionada (Mesmo Sentido)
    public class Lms2Marking : IMarkingStrategy
    {
        /// <summary>
        /// Running total of dash boundary areas from the latest Draw call; it is reset at the start
        /// of each Draw, and CalculateArea returns it without looking at its arguments.
        /// </summary>
        private double _lastCalculatedArea = 0;
        
        public string Category => "Longitudinais";
        public string DisplayName => "LMS-2";
        public string Description => "Linha branca seccionada. Permite a transposição e mudança de faixa.";
        
        public string WidthLabel => "Largura da Faixa - l (m):";
        public string DashLengthLabel => "Traço - t (m):";
        public string SpacingLabel => "Espaço Traços - e (m):";
        public string LineSpacingLabel => "Espaço Linhas - d (m):";
        
        public double DefaultWidth => 0.15;
        public double DefaultDashLength => 3.0;
        public double DefaultSpacing => 6.0;
        public double DefaultLineSpacing => 0.10;
        public int DefaultColorIndex => 7;

        public string HelpTitle => "LMS-2: Divisão de Mesmo Sentido (Seccionada)";
        public string HelpDescription => "Linha branca simples e tracejada. Separa faixas de trânsito no mesmo sentido de circulação, indicando que a mudança de faixa é permitida.";
        public string HelpHint => "A relação Traço/Espaço (t/e) varia com a velocidade da via, semelhante à LFO-2. Exemplo: V ≤ 60 km/h geralmente utiliza cadência de 3m / 3m.";

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection generatedIds = new ObjectIdCollection();
            // Reset first so the area reflects only this run, including when the method returns
            // early with nothing drawn.
            _lastCalculatedArea = 0;

            Alignment align = tr.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (align == null) return generatedIds;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Both edges are centred on LateralOffset; e.g. LateralOffset 1.0 and width 0.15 give
            // a left edge at 1.075 and a right edge at 0.925.
            double halfWidth = config.Width / 2.0;
            double leftOff = config.LateralOffset + halfWidth;
            double rightOff = config.LateralOffset - halfWidth;

            // The requested station range is clamped to the alignment, and InitialOffset then
            // shifts only the start.
            double start = Math.Max(config.StartStation, align.StartingStation);
            double end = Math.Min(config.EndStation, align.EndingStation);
            
            start += config.InitialOffset;
            // Ends within 1 mm of the alignment's first or last station are pulled 1 mm inward, so
            // no vertex is sampled exactly at an alignment end.
            if (Math.Abs(start - align.StartingStation) < 0.001) start += 0.001;
            if (Math.Abs(end - align.EndingStation) < 0.001) end -= 0.001;

            // An empty or inverted range returns an empty collection.
            if (start >= end) return generatedIds;

            double sampleInterval = 1.0;
            // Floors of 0.1 m keep each cycle advancing even when the configured dash or spacing
            // is zero or negative.
            double dashLen = Math.Max(config.DashLength, 0.1);
            double spacingLen = Math.Max(config.Spacing, 0.1);

            try
            {
                Logger.Info($"Gerando traços LMS-2. Offset Lateral: {config.LateralOffset}m");

                ObjectIdCollection cleanupCollection = new ObjectIdCollection();
                
                double s = start;
                // Each cycle is one dash plus one gap; e.g. start 10, dash 3, spacing 6 gives
                // dashes 10–13, 19–22 and so on. The last dash is cut at end, and a remnant
                // shorter than 0.1 m stops the loop.
                while (s < end)
                {
                    double eEnd = Math.Min(s + dashLen, end);
                    if (eEnd - s < 0.1) break; 

                    Polyline dashBoundary = new Polyline();

                    int vertexIndex = 0;
                    Point2d lastAddedPoint = new Point2d(0,0);
                    bool isFirstPoint = true;
                    
                    // Skips any point within 0.0001 of the previous vertex, such as a sample that
                    // lands exactly on eEnd, so the boundary gets no zero-length segments.
                    void SafeAddVertex(double x, double y)
                    {
                        Point2d current = new Point2d(x, y);
                        if (isFirstPoint || current.GetDistanceTo(lastAddedPoint) > 0.0001)
                        {
                            dashBoundary.AddVertexAt(vertexIndex++, current, 0, 0, 0);
                            lastAddedPoint = current;
                            isFirstPoint = false;
                        }
                    }

                    double currentS = s;
                    // Forward pass along the left edge at s, s+1, s+2 … strictly below eEnd,
                    // followed by the exact eEnd corner.
                    while (currentS < eEnd)
                    {
                        double x = 0, y = 0;
                        align.PointLocation(currentS, leftOff, ref x, ref y);
                        SafeAddVertex(x, y);
                        currentS += sampleInterval;
                    }
                    
                    double xEndLeft = 0, yEndLeft = 0;
                    align.PointLocation(eEnd, leftOff, ref xEndLeft, ref yEndLeft);
                    SafeAddVertex(xEndLeft, yEndLeft);

                    double xEndRight = 0, yEndRight = 0;
                    align.PointLocation(eEnd, rightOff, ref xEndRight, ref yEndRight);
                    SafeAddVertex(xEndRight, yEndRight);

                    // Backward pass along the right edge from eEnd−1 down to just above s, then
                    // the exact start corner. For a 3 m dash from 10 this gives left 10, 11, 12,
                    // 13 and then right 13, 12, 11, 10.
                    double currentReverseS = eEnd - sampleInterval;
                    while (currentReverseS > s)
                    {
                        double xRight = 0, yRight = 0;
                        align.PointLocation(currentReverseS, rightOff, ref xRight, ref yRight);
                        SafeAddVertex(xRight, yRight);
                        currentReverseS -= sampleInterval;
                    }

                    double xStartRight = 0, yStartRight = 0;
                    align.PointLocation(s, rightOff, ref xStartRight, ref yStartRight);
                    SafeAddVertex(xStartRight, yStartRight);

                    dashBoundary.Closed = true;

                    // A closed shape needs at least three distinct vertices to enclose an area.
                    if (dashBoundary.NumberOfVertices > 2)
                    {
                        _lastCalculatedArea += dashBoundary.Area;
                        
                        btr.AppendEntity(dashBoundary);
                        tr.AddNewlyCreatedDBObject(dashBoundary, true);
                        // These polylines only serve as hatch boundaries and are erased further
                        // down.
                        cleanupCollection.Add(dashBoundary.ObjectId);
                    }

                    // Advance by a full dash-plus-gap cycle from the start of this dash.
                    s += dashLen + spacingLen;
                }

                if (cleanupCollection.Count > 0)
                {
                    Hatch hatch = new Hatch();
                    btr.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);

                    hatch.SetDatabaseDefaults();
                    hatch.Normal = Vector3d.ZAxis;
                    hatch.Elevation = 0.0;
                    // The colour comes from DefaultColorIndex, not from config.
                    hatch.Color = Color.FromColorIndex(ColorMethod.ByAci, (short)DefaultColorIndex); 
                    
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);

                    int loops = 0;
                    // Each dash gets its own loop, so a boundary that fails is logged and skipped
                    // without losing the others.
                    foreach (ObjectId objId in cleanupCollection)
                    {
                        try
                        {
                            using (var oneLoop = new ObjectIdCollection { objId })
                            {
                                hatch.AppendLoop(HatchLoopTypes.Default, oneLoop);
                                loops++;
                            }
                        }
                        catch (Exception exL)
                        {
                            Logger.Error("Falha ao adicionar loop do traço LMS-2", exL);
                        }
                    }

                    // The hatch is evaluated and returned only if at least one loop was accepted.
                    if (loops > 0)
                    {
                        hatch.EvaluateHatch(true);
                        generatedIds.Add(hatch.ObjectId);
                    }

                    // Every boundary polyline is erased, whether or not its loop was accepted;
                    // only the hatch ID is returned.
                    foreach (ObjectId id in cleanupCollection)
                    {
                        tr.GetObject(id, OpenMode.ForWrite).Erase(); 
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ERRO FATAL NA CONSTRUÇÃO DA LMS-2", ex);
                // Rethrows after logging so the caller still sees the failure.
                throw; 
            }

            return generatedIds;
        }

        /// <summary>
        /// Returns the area stored by the latest Draw; the transaction and IDs passed in are not
        /// used.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection generatedObjects)
        {
            return _lastCalculatedArea;
        }
    }
}
