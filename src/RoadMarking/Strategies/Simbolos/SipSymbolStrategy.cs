/*
 * Draws a triangle road symbol as several closed trapezoid polylines, filled by one hatch that
 * holds a loop for each trapezoid. It works only in point-and-angle mode. Draw chooses one of two
 * size sets from the speed-limit text and hands position and rotation to an SIPSymbol, which
 * generates the trapezoid corner lists. Each list goes into the current space as its own polyline.
 * CalculateArea sums those polylines and ignores the hatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Core.Models.Symbols;

namespace RoadMarking.Strategies.Simbolos
{
    public class SipSymbolStrategy : IMarkingStrategy
    {
        public string Category => "Símbolos e Legendas";
        public string DisplayName => "Símbolo R-2 (Dê a Preferência)";
        public string Description => "Símbolo de triângulo desenhado na via para indicar 'Dê a Preferência'.";

        public string WidthLabel => "Largura Base (m):";
        public string DashLengthLabel => "Comprimento (m):";
        public string SpacingLabel => "Espaçamento (m):";
        public string LineSpacingLabel => "Afastamento (m):";

        public double DefaultWidth => 1.20;
        public double DefaultDashLength => 3.60;
        public double DefaultSpacing => 0.0;
        public double DefaultLineSpacing => 0.0;

        public int DefaultColorIndex => 7; // White color by default
        public string DefaultColorName => "Branca";
        public string DefaultMaterial => "Tinta Acrílica";

        public string HelpTitle => "Símbolo R-2 (Dê a Preferência)";
        public string HelpDescription => "Símbolo R-2 inserido livremente na via. Indique o ponto de inserção e a rotação desejada.";
        public string HelpHint => "Mapeamento:\n• V <= 60 km/h: 3.60x1.20m\n• V > 60 km/h: 6.00x2.00m";

        public double LastArea { get; private set; }

        public ObjectIdCollection Draw(Transaction tr, ObjectId alignmentId, MarkingConfig config)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            LastArea = 0.0;

            // Any other mode returns an empty collection before anything is opened or created, so
            // alignment-based placement draws nothing.
            if (config.Mode != InsertionMode.ByPointAndAngle)
                return ids;

            BlockTableRecord btr = (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.CurrentSpaceId, OpenMode.ForWrite);

            // Determine parameters based on Velocity key
            SIPSymbol symbol = new SIPSymbol();
            // A substring test for "> 60"; null or any other text gets the smaller set. The first
            // two values of each set equal the sizes in the help hint, 6.00×2.00 m and 3.60×1.20
            // m.
            if (config.SipSpeedLimit != null && config.SipSpeedLimit.Contains("> 60"))
            {
                symbol.SetParameters(6.0, 2.0, 0.3, 1.0);
            }
            else
            {
                symbol.SetParameters(3.6, 1.2, 0.2, 0.55);
            }

            // No transform follows generation, so position and rotation must be set on the symbol
            // before GenerateTrapezoids runs.
            symbol.Position = new Point2d(config.Point1.X, config.Point1.Y);
            symbol.Rotation = config.InsertionAngle;

            List<List<Point2d>> trapezoids = symbol.GenerateTrapezoids();

            // Create individual Polyline entities for each trapezoid
            List<ObjectId> plIds = new List<ObjectId>();
            // Each corner list becomes its own closed, straight-edged polyline; an empty trapezoid
            // list yields no polylines and, by the check below, no hatch.
            foreach (var coords in trapezoids)
            {
                Polyline pl = new Polyline();
                for (int i = 0; i < coords.Count; i++)
                {
                    pl.AddVertexAt(i, coords[i], 0, 0, 0);
                }
                pl.Closed = true;
                pl.ColorIndex = config.ColorIndex; // Color passed from UI
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                // plIds holds just the polylines for the hatch loops, while ids also gets the
                // hatch at the end.
                plIds.Add(pl.ObjectId);
                ids.Add(pl.ObjectId);
            }

            if (plIds.Count > 0)
            {
                Hatch acHatch = new Hatch();
                btr.AppendEntity(acHatch);
                tr.AddNewlyCreatedDBObject(acHatch, true);
                acHatch.SetDatabaseDefaults();
                acHatch.Normal = Vector3d.ZAxis;
                acHatch.Elevation = 0.0;
                acHatch.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)config.ColorIndex);
                acHatch.SetHatchPattern(HatchPatternType.PreDefined, config.HatchPattern);
                
                // Append loops for each trapezoid polyline
                foreach (var plId in plIds)
                {
                    // One loop per polyline, so each trapezoid is a separate boundary inside the
                    // same hatch.
                    acHatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { plId });
                }
                
                acHatch.EvaluateHatch(true);
                ids.Add(acHatch.ObjectId);
            }

            return ids;
        }

        /// <summary>
        /// Only ids that open as polylines count, so the total is the sum of all trapezoid areas;
        /// the hatch adds nothing and an empty collection gives 0.
        /// </summary>
        public double CalculateArea(Transaction tr, ObjectIdCollection ids)
        {
            double totalArea = 0.0;
            foreach (ObjectId id in ids)
            {
                Polyline pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                if (pl != null)
                {
                    totalArea += pl.Area;
                }
            }
            return totalArea;
        }
    }
}
