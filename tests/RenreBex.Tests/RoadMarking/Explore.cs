using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Infrastructure.Factories;
using Xunit;
using Xunit.Abstractions;

namespace RenreBex.Tests.RoadMarking
{
    [Collection("Drawing")]
    public class Explore
    {
        private readonly ITestOutputHelper _out;
        public Explore(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Run()
        {
            System.Type[] types;
            try { types = typeof(MarkingFactory).Assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var s in types.Where(t => typeof(global::RoadMarking.Core.Interfaces.IMarkingStrategy).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract).Select(t => (global::RoadMarking.Core.Interfaces.IMarkingStrategy)Activator.CreateInstance(t)).Where(m => m.Category == "Longitudinais"))
            {
                var drawing = new TestDrawing();
                var path = new Polyline();
                path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
                path.AddVertexAt(1, new Point2d(100, 0), 0, 0, 0);
                var al = drawing.Add(new Alignment { Name = "Eixo 1", Path = path });
                var config = new MarkingConfig
                {
                    Mode = InsertionMode.ByAlignment,
                    Width = s.DefaultWidth, DashLength = s.DefaultDashLength, Spacing = s.DefaultSpacing, LineSpacing = s.DefaultLineSpacing,
                    StartStation = 0, EndStation = 100, Material = s.DefaultMaterial, ColorName = s.DefaultColorName, ColorIndex = s.DefaultColorIndex,
                    Point1 = Point3d.Origin, Point2 = Point3d.Origin
                };
                try
                {
                    Civil3DService.ApplyMarking(s, al.ObjectId, config);
                }
                catch (Exception e) { _out.WriteLine(s.DisplayName + " threw " + e); }
                var refs = drawing.All<BlockReference>();
                _out.WriteLine($"{s.DisplayName}: refs {refs.Length} {string.Join(",", refs.Select(r => r.Name))} entities {drawing.All<Entity>().Length}");
                foreach (var r in refs)
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        var btr = (BlockTableRecord)tr.GetObject(r.BlockTableRecord, OpenMode.ForRead);
                        foreach (ObjectId id in btr)
                        {
                            var e = tr.GetObject(id, OpenMode.ForRead);
                            if (e is Polyline p) _out.WriteLine($"   pl n={p.NumberOfVertices} len={p.Length:F3} w={p.GetStartWidthAt(0)} s={p.GetPoint2dAt(0)} e={p.GetPoint2dAt(p.NumberOfVertices-1)} closed={p.Closed} area={p.Area:F3}");
                            else if (e is Hatch h) _out.WriteLine($"   hatch area={h.Area:F3}");
                            else _out.WriteLine("   " + e.GetType().Name);
                        }
                    }
            }
            var log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RoadMarking_Log.txt");
            if (System.IO.File.Exists(log)) { _out.WriteLine(System.IO.File.ReadAllText(log)); System.IO.File.Delete(log); }
        }
    }
}
