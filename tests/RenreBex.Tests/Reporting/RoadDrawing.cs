using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace RenreBex.Tests.Reporting
{
    /// <summary>
    /// A drawing with one road: an alignment running east 100 m, turning left on a 50 m radius
    /// quarter circle, then north 100 m; a design profile rising 2 % to a PVI at 100 m (40 m
    /// curve) then falling 2 %; a ground profile to 200 m; a corridor from 0 to 200 every 25 m with a crown
    /// and two edges 3.5 m out, 7 cm below it.
    /// </summary>
    internal sealed class RoadDrawing
    {
        internal readonly TestDrawing Drawing = new TestDrawing();
        internal readonly Alignment Alignment;

        internal RoadDrawing()
        {
            var path = new Polyline();
            path.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            path.AddVertexAt(1, new Point2d(100, 0), System.Math.Tan(System.Math.PI / 8), 0, 0);
            path.AddVertexAt(2, new Point2d(150, 50), 0, 0, 0);
            path.AddVertexAt(3, new Point2d(150, 150), 0, 0, 0);
            Alignment = Drawing.Add(new Alignment { Name = "Eixo 1", Path = path });

            var design = new Profile { Name = "Projeto", AlignmentId = Alignment.ObjectId, ProfileType = ProfileType.FG };
            design.PVIs.AddPVI(0, 100);
            design.PVIs.AddPVI(100, 102, 40);
            design.PVIs.AddPVI(300, 98);
            Drawing.Add(design);
            var ground = new Profile { Name = "Terreno", AlignmentId = Alignment.ObjectId, ProfileType = ProfileType.EG };
            ground.PVIs.AddPVI(0, 95);
            ground.PVIs.AddPVI(200, 99);
            Drawing.Add(ground);

            var corridor = new Corridor { Name = "Corredor 1" };
            Drawing.Add(corridor);
            Baseline baseline = corridor.Baselines.Add(Alignment.ObjectId, design.ObjectId);
            var region = new BaselineRegion(baseline, 0, 200, 25);
            region.AssemblyPoints.Add((0, 0, "Crown"));
            region.AssemblyPoints.Add((-3.5, -0.07, "ETW"));
            region.AssemblyPoints.Add((3.5, -0.07, "ETW"));
            region.AssemblyLinks.Add((0, 1, "Top"));
            region.AssemblyLinks.Add((0, 2, "Top"));
            baseline.BaselineRegions.Add(region);
        }
    }
}
