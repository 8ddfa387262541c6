// Stand-in for a Civil 3D pipe network (Autodesk.Civil.DatabaseServices): the network, and the
// pipes and structures that name it. Not the real API: only what the add-in calls.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public partial class Network
    {
        public string Description { get; set; }
        public string PartsListName { get; set; }

        public ObjectIdCollection GetPipeIds() => Drawing.Find<Pipe>(Database, p => p.NetworkId == ObjectId);
        public ObjectIdCollection GetStructureIds() => Drawing.Find<Structure>(Database, s => s.NetworkId == ObjectId);
    }

    public class Pipe : Entity
    {
        internal override string ClassName => "AeccDbPipe";
        internal override string DxfName => "AECC_PIPE";
        public string Name { get; set; }
        public ObjectId NetworkId { get; set; }
        public double InnerDiameterOrWidth { get; set; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length2D => Math.Sqrt(Math.Pow(EndPoint.X - StartPoint.X, 2) + Math.Pow(EndPoint.Y - StartPoint.Y, 2));
    }

    public class Structure : Entity
    {
        internal override string ClassName => "AeccDbStructure";
        internal override string DxfName => "AECC_STRUCTURE";
        public string Name { get; set; }
        public ObjectId NetworkId { get; set; }
        public double RimElevation { get; set; }
        public double SumpElevation { get; set; }
        public Point3d Location { get; set; }
    }
}
