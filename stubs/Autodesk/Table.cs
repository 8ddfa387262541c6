// Stand-in for AutoCAD's tables and fields (Table, Cell, Field): a grid of cells whose text may
// hold field codes; a field reads the property of the object it names each time its value is
// asked for, never stored. Not the real API: only what the add-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment
    {
        TopLeft = 1,
        MiddleLeft = 4,
        MiddleCenter = 5
    }

    public enum LineWeight
    {
        LineWeight018 = 18,
        LineWeight035 = 35
    }

    public sealed class CellBorder
    {
        public LineWeight LineWeight { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>The borders of a cell range: its outer edges and the grid lines inside it.</summary>
    public sealed class CellBorders
    {
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
        public CellBorder Horizontal { get; } = new CellBorder();
        public CellBorder Vertical { get; } = new CellBorder();
    }

    public enum FieldEvaluationContext
    {
        Regen = 16
    }

    public class Table : Entity
    {
        internal struct CellData
        {
            public string Text;
            public Field Field;
            public double TextHeight;
            public CellAlignment Alignment;
            public Color BackgroundColor;
            public Color ContentColor;
            public ObjectId TextStyleId;
        }

        internal CellBorders Borders { get; } = new CellBorders();

        // Value-type lists, so a transaction's snapshot copies the cells whole.
        internal readonly List<CellData> Grid = new List<CellData>();
        internal readonly List<double> Heights = new List<double>();
        internal readonly List<double> Widths = new List<double>();

        internal override string DxfName => "ACAD_TABLE";

        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }

        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public CellRange Cells => new CellRange(this);

        private static CellData NewCell => new CellData { Alignment = CellAlignment.TopLeft };

        /// <summary>Resizes the grid, keeping the cells that stay inside it; new rows and columns have size 0 until set.</summary>
        public void SetSize(int rows, int columns)
        {
            var grid = new List<CellData>();
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    grid.Add(r < Heights.Count && c < Widths.Count ? Grid[r * Widths.Count + c] : NewCell);
            Grid.Clear();
            Grid.AddRange(grid);
            Resize(Heights, rows);
            Resize(Widths, columns);
        }

        public void SetRowHeight(double height)
        {
            for (int r = 0; r < Heights.Count; r++) Heights[r] = height;
        }

        public void SetColumnWidth(double width)
        {
            for (int c = 0; c < Widths.Count; c++) Widths[c] = width;
        }

        private static void Resize(List<double> sizes, int count)
        {
            if (sizes.Count > count) sizes.RemoveRange(count, sizes.Count - count);
            while (sizes.Count < count) sizes.Add(0);
        }

        public void InsertRows(int row, double height, int rows)
        {
            for (int i = 0; i < rows; i++)
            {
                Heights.Insert(row, height);
                for (int c = 0; c < Widths.Count; c++) Grid.Insert(row * Widths.Count, NewCell);
            }
        }

        /// <summary>Removes the rows and the fields their cells held.</summary>
        public void DeleteRows(int row, int rows)
        {
            for (int i = row * Widths.Count; i < (row + rows) * Widths.Count; i++) Grid[i].Field?.Erase();
            Grid.RemoveRange(row * Widths.Count, rows * Widths.Count);
            Heights.RemoveRange(row, rows);
        }

        /// <summary>Sizes here are the ones set and field values are computed when read, so the layout has nothing to recompute.</summary>
        public void GenerateLayout() { }

        /// <summary>The fields of cells set before the table was appended join the drawing with it.</summary>
        protected override void OnAddedToDatabase()
        {
            base.OnAddedToDatabase();
            foreach (CellData cell in Grid) cell.Field?.AddToDatabase(Database, ObjectId);
        }
    }

    public sealed class RowsCollection
    {
        private readonly Table _table;
        internal RowsCollection(Table table) { _table = table; }
        public int Count => _table.Heights.Count;
        public Row this[int index] => new Row(_table, index);
    }

    public sealed class Row
    {
        private readonly Table _table;
        private readonly int _index;
        internal Row(Table table, int index) { _table = table; _index = index; }
        public double Height { get => _table.Heights[_index]; set => _table.Heights[_index] = value; }
    }

    public sealed class ColumnsCollection
    {
        private readonly Table _table;
        internal ColumnsCollection(Table table) { _table = table; }
        public int Count => _table.Widths.Count;
        public Column this[int index] => new Column(_table, index);
    }

    public sealed class Column
    {
        private readonly Table _table;
        private readonly int _index;
        internal Column(Table table, int index) { _table = table; _index = index; }
        public double Width { get => _table.Widths[_index]; set => _table.Widths[_index] = value; }
    }

    public sealed class CellRange
    {
        private readonly Table _table;
        internal CellRange(Table table) { _table = table; }
        public Cell this[int row, int column] => new Cell(_table, row, column);
        public CellBorders Borders => _table.Borders;

        /// <summary>The text style of the cells: setting it sets every cell's.</summary>
        public ObjectId TextStyleId
        {
            get => _table.Grid.Count > 0 ? _table.Grid[0].TextStyleId : ObjectId.Null;
            set
            {
                for (int i = 0; i < _table.Grid.Count; i++) _table.Grid[i] = _table.Grid[i] with { TextStyleId = value };
            }
        }
    }

    public sealed class Cell
    {
        private readonly Table _table;
        private readonly int _index;

        internal Cell(Table table, int row, int column)
        {
            if (row < 0 || row >= table.Heights.Count || column < 0 || column >= table.Widths.Count)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            _table = table;
            _index = row * table.Widths.Count + column;
        }

        private Table.CellData Data { get => _table.Grid[_index]; set => _table.Grid[_index] = value; }

        /// <summary>The text shown: a cell holding a field gives the field's value. Text with field codes makes a field.</summary>
        public string TextString
        {
            get => Data.Field?.Value ?? Data.Text;
            set
            {
                Data.Field?.Erase();
                Field made = value != null && value.Contains("%<") ? new Field(value) : null;
                if (made != null && _table.Database != null) made.AddToDatabase(_table.Database, _table.ObjectId);
                Data = Data with { Text = value, Field = made };
            }
        }

        public ObjectId FieldId => Data.Field?.ObjectId ?? ObjectId.Null;
        public double TextHeight { get => Data.TextHeight; set => Data = Data with { TextHeight = value }; }
        public CellAlignment Alignment { get => Data.Alignment; set => Data = Data with { Alignment = value }; }
        public Color BackgroundColor { get => Data.BackgroundColor; set => Data = Data with { BackgroundColor = value }; }
        public Color ContentColor { get => Data.ContentColor; set => Data = Data with { ContentColor = value }; }
    }

    /// <summary>A field: text whose object-property codes are replaced by the named object's property, read now.</summary>
    public class Field : DBObject
    {
        private static readonly Regex ObjectProperty =
            new Regex(@"%<\\AcObjProp Object\(%<\\_ObjId (\d+)>%\)\.(\w+)(?: \\f ""([^""]*)"")?>%");

        private readonly string _code;

        internal Field(string code) { _code = code; }

        public string GetFieldCode() => _code;

        /// <summary>AutoCAD keeps the value it evaluated; here the value is computed whenever it is read, so nothing is kept.</summary>
        public void Evaluate(int context, Database database) { }

        /// <summary>Decimal units (%lu2) with %prN places (LUPREC's default 4 without it); an erased or unknown object shows ####.</summary>
        internal string Value => ObjectProperty.Replace(_code, match =>
        {
            var id = new ObjectId(new IntPtr(long.Parse(match.Groups[1].Value)));
            if (!id.IsValid || id.IsErased) return "####";
            object value = id.GetObject().GetType().GetProperty(match.Groups[2].Value)?.GetValue(id.GetObject());
            Match precision = Regex.Match(match.Groups[3].Value, @"%pr(\d+)");
            if (value is double number)
                return number.ToString("F" + (precision.Success ? precision.Groups[1].Value : "4"), CultureInfo.InvariantCulture);
            return value?.ToString() ?? "####";
        });
    }
}
