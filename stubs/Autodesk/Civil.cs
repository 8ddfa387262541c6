// Stand-in for Civil 3D's documents and objects (Autodesk.Civil.ApplicationServices and
// Autodesk.Civil.DatabaseServices): the Civil document of the active drawing, alignments, sample
// line groups, sample lines, section views, sections, point groups, COGO points, labels and the
// other objects the visibility tree lists. Each object holds only the link to its parent (a sample
// line names its group); the lists the API returns are found in the drawing. Not the real API:
// only what the add-in and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        public static CivilDocument ActiveDocument =>
            new CivilDocument(AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database);
    }

    /// <summary>The Civil side of one drawing: its Civil objects, found in the drawing.</summary>
    public class CivilDocument
    {
        private readonly Database _database;

        internal CivilDocument(Database database) { _database = database; }

        public static CivilDocument GetCivilDocument(Database database) => new CivilDocument(database);

        public ObjectIdCollection GetAlignmentIds() => Drawing.Find<Alignment>(_database);
        public ObjectIdCollection GetSurfaceIds() => Drawing.Find<Surface>(_database);
        public ObjectIdCollection GetPipeNetworkIds() => Drawing.Find<Network>(_database);
        public PointGroupCollection PointGroups => new PointGroupCollection(_database);
        public CorridorCollection CorridorCollection => new CorridorCollection(_database);
        public CogoPointCollection CogoPoints => new CogoPointCollection(_database);
        public DatabaseServices.Styles.StylesRoot Styles => new DatabaseServices.Styles.StylesRoot(_database);
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    internal static class Drawing
    {
        /// <summary>The ids of the drawing's live objects of type T that pass the test, in the order they were added.</summary>
        internal static ObjectIdCollection Find<T>(Database database, Func<T, bool> test = null) where T : DBObject =>
            new ObjectIdCollection(database.Objects.Where(id => !id.IsErased && id.GetObject() is T obj && (test == null || test(obj))));
    }

    public class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal PointGroupCollection(Database database) { _database = database; }

        /// <summary>Adds an empty point group to the drawing.</summary>
        public ObjectId Add(string name) => new PointGroup { Name = name }.AddToDatabase(_database, ObjectId.Null);

        public IEnumerator<ObjectId> GetEnumerator() => Drawing.Find<PointGroup>(_database).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CorridorCollection : IEnumerable<ObjectId>
    {
        private readonly Database _database;

        internal CorridorCollection(Database database) { _database = database; }

        public IEnumerator<ObjectId> GetEnumerator() => Drawing.Find<Corridor>(_database).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CogoPointCollection
    {
        private readonly Database _database;

        internal CogoPointCollection(Database database) { _database = database; }

        public ObjectId GetPointByPointNumber(uint pointNumber)
        {
            ObjectId id = Drawing.Find<CogoPoint>(_database, p => p.PointNumber == pointNumber).FirstOrDefault();
            return id.IsNull ? throw new ArgumentException("No point numbered " + pointNumber) : id;
        }

        /// <summary>A new point in model space, numbered one past the drawing's highest number.</summary>
        public ObjectId Add(Point3d location, bool useNextPointNumberSetting)
        {
            uint number = Drawing.Find<CogoPoint>(_database).Select(id => ((CogoPoint)id.GetObject()).PointNumber).DefaultIfEmpty(0u).Max() + 1;
            var point = new CogoPoint { PointNumber = number, Location = location };
            ObjectId pointId = ((BlockTableRecord)_database.ModelSpaceId.GetObject()).AppendEntity(point);
            _database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(point, true);
            return pointId;
        }
    }

    public class CogoPoint : Entity
    {
        internal override string ClassName => "AeccDbCogoPoint";
        internal override string DxfName => "AECC_COGO_POINT";
        public uint PointNumber { get; set; }
        public string RawDescription { get; set; } = "";
        public Point3d Location { get; set; }
        public ObjectId StyleId { get; set; }
        public ObjectId LabelStyleId { get; set; }

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { Location };
    }

    /// <summary>A point group not held in model space; it takes in the drawing's points whose numbers it includes.</summary>
    public class PointGroup : DBObject
    {
        internal override string ClassName => "AeccDbPointGroup";
        internal override string DxfName => "AECC_POINT_GROUP";
        public string Name { get; set; }
        public List<uint> IncludeNumbers { get; } = new List<uint>();

        public uint[] GetPointNumbers() => Drawing.Find<CogoPoint>(Database, p => IncludeNumbers.Contains(p.PointNumber))
            .Select(id => ((CogoPoint)id.GetObject()).PointNumber).OrderBy(n => n).ToArray();
    }

    /// <summary>
    /// An alignment: a path in plan (Civil 3D builds it from its entities; here it is given as a
    /// polyline) stationed from StartingStation. Its parameter is the distance along the path;
    /// offsets are positive to the right.
    /// </summary>
    public partial class Alignment : Curve
    {
        internal override string ClassName => "AeccDbAlignment";
        internal override string DxfName => "AECC_ALIGNMENT";
        public string Name { get; set; }
        public Polyline Path { get; set; }
        public double StartingStation { get; set; }
        public double EndingStation => StartingStation + Length;
        public override double Length => Path?.Length ?? 0;
        public override double Area => 0;

        internal override List<CurveSegment> Pieces() => Path?.Pieces() ?? throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.InvalidInput, "The alignment has no geometry.");
        internal override double ParamAt(int piece, double fraction) => Pieces().Take(piece).Sum(p => p.Length) + Pieces()[piece].Length * fraction;
        internal override (int Piece, double Fraction) PieceAt(double param) => PieceAtDistance(param);

        /// <summary>The point at the station and offset; a station off the alignment is a range error.</summary>
        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-8 || station > EndingStation + 1e-8)
                throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.OutOfRange, "The station is off the alignment.");
            var (piece, fraction) = PieceAtDistance(Math.Max(0, Math.Min(Length, station - StartingStation)));
            CurveSegment segment = Pieces()[piece];
            Point3d point = segment.At(fraction);
            Vector3d direction = segment.Direction(fraction);
            easting = point.X + direction.Y * offset;
            northing = point.Y - direction.X * offset;
        }

        /// <summary>The station and offset (right positive) of the point's closest point on the alignment.</summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var point = new Point3d(easting, northing, 0);
            Point3d onPath = GetClosestPointTo(point, false);
            double distance = GetDistAtPoint(onPath);
            Vector3d direction = GetFirstDerivative(distance).GetNormal();
            station = StartingStation + distance;
            offset = (point.X - onPath.X) * direction.Y - (point.Y - onPath.Y) * direction.X;
        }

        public override void Explode(DBObjectCollection entitySet) => ExplodePieces(entitySet);

        public ObjectIdCollection GetSampleLineGroupIds() => Drawing.Find<SampleLineGroup>(Database, g => g.ParentAlignmentId == ObjectId);
        public ObjectIdCollection GetProfileViewIds() => Drawing.Find<ProfileView>(Database, v => v.AlignmentId == ObjectId);
    }

    public class SampleLineGroup : Entity
    {
        internal override string ClassName => "AeccDbSampleLineGroup";
        internal override string DxfName => "AECC_SAMPLE_LINE_GROUP";
        public string Name { get; set; }
        public ObjectId ParentAlignmentId { get; set; }

        public ObjectIdCollection GetSampleLineIds() => Drawing.Find<SampleLine>(Database, l => l.GroupId == ObjectId);
    }

    public class SampleLine : Entity
    {
        internal override string ClassName => "AeccDbSampleLine";
        internal override string DxfName => "AECC_SAMPLE_LINE";
        public ObjectId GroupId { get; set; }

        public ObjectIdCollection GetSectionViewIds() => Drawing.Find<SectionView>(Database, v => v.SampleLineId == ObjectId);
    }

    /// <summary>A section view's grid: its lower left corner and its size in drawing units.</summary>
    public class SectionView : Entity
    {
        internal override string ClassName => "AeccDbSectionView";
        internal override string DxfName => "AECC_SECTION_VIEW";
        public string Name { get; set; }
        public ObjectId SampleLineId { get; set; }
        public Point3d Location { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        protected override IEnumerable<Point3d> ExtentPoints() => new[] { Location, Location + new Vector3d(Width, Height, 0) };
    }

    public class Section : Entity
    {
        internal override string ClassName => "AeccDbSection";
        internal override string DxfName => "AECC_SECTION";
        public string Name { get; set; }
        public string StyleName { get; set; }
    }

    public class MaterialSection : Section
    {
        internal override string ClassName => "AeccDbMaterialSection";
        internal override string DxfName => "AECC_MATERIAL_SECTION";
    }

    /// <summary>A label drawn for a Civil object, the feature it annotates.</summary>
    public class Label : Entity
    {
        internal override string ClassName => "AeccDbLabel";
        internal override string DxfName => "AECC_LABEL";
        public ObjectId FeatureId { get; set; }
    }

    public partial class Surface : Entity
    {
        internal override string ClassName => "AeccDbSurface";
        internal override string DxfName => "AECC_SURFACE";
        public string Name { get; set; }
    }

    public class ProfileView : Entity
    {
        internal override string ClassName => "AeccDbProfileView";
        internal override string DxfName => "AECC_PROFILE_VIEW";
        public string Name { get; set; }
        public ObjectId AlignmentId { get; set; }
    }

    public partial class Network : Entity
    {
        internal override string ClassName => "AeccDbPipeNetwork";
        internal override string DxfName => "AECC_PIPE_NETWORK";
        public string Name { get; set; }
    }

    public partial class Corridor : Entity
    {
        internal override string ClassName => "AeccDbCorridor";
        internal override string DxfName => "AECC_CORRIDOR";
        public string Name { get; set; }
    }
}
