using System.Collections.Generic;
using System.Linq;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;

namespace RenreBex.Tests.RoadMarking
{
    /// <summary>A drawing with an alignment, the markings applied to it as the longitudinal window applies them, and what they left.</summary>
    internal sealed class MarkingDrawing
    {
        internal TestDrawing Drawing { get; } = new TestDrawing();

        /// <summary>An alignment along the vertices (x, y, bulge) from the station given.</summary>
        internal ObjectId Alignment(double startingStation, params double[] xyBulge)
        {
            var path = new Polyline();
            for (int i = 0; i < xyBulge.Length / 3; i++) path.AddVertexAt(i, new Point2d(xyBulge[3 * i], xyBulge[3 * i + 1]), xyBulge[3 * i + 2], 0, 0);
            return Drawing.Add(new Alignment { Name = "Eixo", Path = path, StartingStation = startingStation }).ObjectId;
        }

        /// <summary>The config LongitudinalViewModel builds: the strategy's defaults, then the user's edits.</summary>
        internal static MarkingConfig Config(IMarkingStrategy strategy, double startStation, double endStation) => new MarkingConfig
        {
            Mode = InsertionMode.ByAlignment,
            Width = strategy.DefaultWidth,
            DashLength = strategy.DefaultDashLength,
            Spacing = strategy.DefaultSpacing,
            LineSpacing = strategy.DefaultLineSpacing,
            StartStation = startStation,
            EndStation = endStation,
            Material = MarkingMaterialManager.Load().GetMaterialForStrategy(strategy.DisplayName, strategy.DefaultMaterial),
            ColorName = strategy.DefaultColorName,
            ColorIndex = strategy.DefaultColorIndex,
            Point1 = Point3d.Origin,
            Point2 = Point3d.Origin
        };

        internal BlockReference[] Blocks() => Drawing.All<BlockReference>();

        /// <summary>The entities of the block that the reference inserts.</summary>
        internal T[] Content<T>(BlockReference reference) where T : Entity
        {
            using (Transaction tr = Drawing.Database.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead))
                    .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToArray();
        }

        /// <summary>The values of the reference's property set, by property name.</summary>
        internal Dictionary<string, object> Properties(BlockReference reference)
        {
            using (Transaction tr = Drawing.Database.TransactionManager.StartTransaction())
            {
                var set = (PropertySet)tr.GetObject(PropertyDataServices.GetPropertySets(reference).Single(), OpenMode.ForRead);
                var definition = (PropertySetDefinition)tr.GetObject(set.PropertySetDefinition, OpenMode.ForRead);
                return definition.Definitions.ToDictionary(d => d.Name, d => set.GetAt(d.Id));
            }
        }

        /// <summary>Each band as (start, end, width) in plan.</summary>
        internal static (Point2d Start, Point2d End, double Width)[] Bands(IEnumerable<Polyline> polylines) =>
            polylines.Select(p => (p.GetPoint2dAt(0), p.GetPoint2dAt(p.NumberOfVertices - 1), p.ConstantWidth)).ToArray();
    }
}
