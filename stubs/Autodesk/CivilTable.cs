// Stand-in for Civil 3D's tables (Autodesk.Civil.DatabaseServices.Table and its TableStyle): a
// table of a title, column headers and data rows laid out from its top-left position, drawn as its
// style's visible display components. Exploded, it gives one anonymous block, which explodes into
// the visible pieces: the title text, the header texts (shown with the header/data separator), the
// data texts, one horizontal border line along the top of each column, and the vertical borders as
// one frame around each data cell. Not the real API: only what the add-in and its tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices.Styles;
using TableStyle = Autodesk.Civil.DatabaseServices.Styles.TableStyle;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum TableDisplayStyleType
    {
        Title = 0,
        HeaderDataSeparator = 1,
        Data = 2,
        HorizontalBorders = 3,
        VerticalBorders = 4
    }

    public class TableStyle : StyleBase
    {
        private readonly DisplayStyle[] _plan = Enum.GetValues(typeof(TableDisplayStyleType)).Cast<object>().Select(_ => new DisplayStyle()).ToArray();

        public DisplayStyle GetDisplayStylePlan(TableDisplayStyleType type) => _plan[(int)type];
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public class Table : Entity
    {
        internal override string ClassName => "AeccDbTable";
        internal override string DxfName => "AECC_TABLE";

        public ObjectId StyleId { get; set; }
        public Point3d Position { get; set; }
        public string Title { get; set; } = "";
        public List<string> Headers { get; } = new List<string>();
        public List<string[]> Rows { get; } = new List<string[]>();
        private const double ColumnWidth = 30, RowHeight = 6, TextHeight = 2.5;

        /// <summary>A table joins the drawing with a "Standard" style of its own unless it names one.</summary>
        protected override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            if (StyleId.IsNull) StyleId = new TableStyle { Name = "Standard" }.AddToDatabase(Database, ObjectId);
        }

        protected override IEnumerable<Point3d> ExtentPoints() =>
            new[] { Position, Position + new Vector3d(Headers.Count * ColumnWidth, -(Rows.Count + 2) * RowHeight, 0) };

        public override void Explode(DBObjectCollection entitySet) => entitySet.Add(new ExplodedTable(Pieces()));

        private bool Shows(TableDisplayStyleType type) => ((TableStyle)StyleId.GetObject()).GetDisplayStylePlan(type).Visible;

        /// <summary>Row 0 is the title, row 1 the headers, data rows follow.</summary>
        private IEnumerable<Entity> Pieces()
        {
            double width = Headers.Count * ColumnWidth;
            if (Shows(TableDisplayStyleType.Title)) yield return Text(Title, 0, 0, width);
            for (int c = 0; c < Headers.Count; c++)
            {
                if (Shows(TableDisplayStyleType.HeaderDataSeparator)) yield return Text(Headers[c], 1, c * ColumnWidth, ColumnWidth);
                if (Shows(TableDisplayStyleType.HorizontalBorders)) yield return Outline(c * ColumnWidth, RowHeight, ColumnWidth, 0);
                for (int r = 0; r < Rows.Count; r++)
                {
                    if (Shows(TableDisplayStyleType.Data)) yield return Text(c < Rows[r].Length ? Rows[r][c] : "", r + 2, c * ColumnWidth, ColumnWidth);
                    if (Shows(TableDisplayStyleType.VerticalBorders)) yield return Outline(c * ColumnWidth, (r + 2) * RowHeight, ColumnWidth, RowHeight);
                }
            }
        }

        private MText Text(string text, int row, double left, double width) => new MText
        {
            Contents = text,
            Location = Position + new Vector3d(left + TextHeight / 2, -row * RowHeight - (RowHeight - TextHeight) / 2, 0),
            Width = width - TextHeight,
            TextHeight = TextHeight
        };

        /// <summary>A line (no height) or a closed frame from the point (left, -top) under the table's position.</summary>
        private Polyline Outline(double left, double top, double width, double height)
        {
            var outline = new Polyline { Closed = height > 0 };
            Point3d corner = Position + new Vector3d(left, -top, 0);
            outline.AddVertexAt(0, new Point2d(corner.X, corner.Y), 0, 0, 0);
            outline.AddVertexAt(1, new Point2d(corner.X + width, corner.Y), 0, 0, 0);
            if (height > 0)
            {
                outline.AddVertexAt(2, new Point2d(corner.X + width, corner.Y - height), 0, 0, 0);
                outline.AddVertexAt(3, new Point2d(corner.X, corner.Y - height), 0, 0, 0);
            }
            return outline;
        }

        /// <summary>The anonymous block a Civil table explodes into.</summary>
        private sealed class ExplodedTable : Entity
        {
            private readonly List<Entity> _pieces;
            internal ExplodedTable(IEnumerable<Entity> pieces) { _pieces = pieces.ToList(); }
            internal override string DxfName => "INSERT";
            public override void Explode(DBObjectCollection entitySet)
            {
                foreach (Entity piece in _pieces) entitySet.Add(piece);
            }
        }
    }
}
