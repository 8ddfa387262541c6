// Stand-in for AutoCAD's multileader and multiline text (MLeader, MText): leaders made of leader
// lines with their vertices and a dogleg, and the text they carry, kept as given. Not the real
// API: only what the add-in and the tests call.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ContentType
    {
        MTextContent = 2
    }

    public class MText : Entity
    {
        /// <summary>The contents as given, field codes included.</summary>
        public string Contents { get; set; } = "";
        public double Width { get; set; }
        public double Height { get; set; }
        public double TextHeight { get; set; }
        public bool BackgroundFill { get; set; }
        public Point3d Location { get; set; }

        /// <summary>The contents without their formatting codes, paragraph breaks as new lines.</summary>
        public string Text => Regex.Replace(Regex.Replace(Contents, @"\\P", "\n"), @"\\[A-Za-z][^;\\]*;|[{}]", "");

        /// <summary>The text's box, hanging from its top-left location.</summary>
        protected override IEnumerable<Point3d> ExtentPoints() =>
            new[] { Location, Location + new Vector3d(Width, -System.Math.Max(Height, TextHeight), 0) };

        /// <summary>Plain text is taken as it is; RTF markup is not converted here.</summary>
        public void SetContentsRtf(string text) => Contents = text;
    }

    public class MLeader : Entity
    {
        private MText _mText;
        private readonly List<Vector3d> _doglegs = new List<Vector3d>();
        private readonly List<int> _lineLeaders = new List<int>();
        private readonly List<(int Line, Point3d Point)> _vertices = new List<(int, Point3d)>();

        internal override string ClassName => "AcDbMLeader";
        internal override string DxfName => "MULTILEADER";

        public ContentType ContentType { get; set; }

        /// <summary>A copy of the leader's text, as AutoCAD gives it; setting it keeps a copy.</summary>
        public MText MText
        {
            get => (MText)_mText?.Clone();
            set => _mText = (MText)value?.Clone();
        }

        public int AddLeader()
        {
            _doglegs.Add(Vector3d.XAxis);
            return _doglegs.Count - 1;
        }

        public int AddLeaderLine(int leaderIndex)
        {
            if (leaderIndex < 0 || leaderIndex >= _doglegs.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            _lineLeaders.Add(leaderIndex);
            return _lineLeaders.Count - 1;
        }

        public void SetDogleg(int leaderIndex, Vector3d dogleg) => _doglegs[leaderIndex] = dogleg;

        public void AddFirstVertex(int lineIndex, Point3d point)
        {
            int first = _vertices.FindIndex(v => v.Line == Line(lineIndex));
            _vertices.Insert(first < 0 ? _vertices.Count : first, (lineIndex, point));
        }

        public void AddLastVertex(int lineIndex, Point3d point) =>
            _vertices.Insert(_vertices.FindLastIndex(v => v.Line == Line(lineIndex)) + 1, (lineIndex, point));

        public void SetLastVertex(int lineIndex, Point3d point) => _vertices[LastIndex(lineIndex)] = (lineIndex, point);

        public Point3d GetFirstVertex(int lineIndex) => _vertices[_vertices.FindIndex(v => v.Line == Line(lineIndex))].Point;

        public Point3d GetLastVertex(int lineIndex) => _vertices[LastIndex(lineIndex)].Point;

        private int LastIndex(int lineIndex)
        {
            int last = _vertices.FindLastIndex(v => v.Line == Line(lineIndex));
            return last >= 0 ? last : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }

        private int Line(int lineIndex) =>
            lineIndex >= 0 && lineIndex < _lineLeaders.Count ? lineIndex : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
    }
}
