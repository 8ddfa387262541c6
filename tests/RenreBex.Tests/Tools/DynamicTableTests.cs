/*
 * Tests TableBuilderService the way the table commands call it, inside a transaction owned by the
 * caller. CreateTable builds a table of polylines at (50, 0) and appends it to the current space.
 * The tests then append rows, erase a polyline and resync. Each data row holds a label, a property
 * name and a value cell that is a field on the polyline, so values follow edits to the geometry.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RenreBex.Tools.DynamicTable.Services;
using Xunit;

namespace RenreBex.Tests.Tools
{
    /// <summary>The table commands from right behind their licence check: TableBuilderService inside a transaction, as they use it.</summary>
    [Collection("Drawing")]
    public class DynamicTableTests
    {
        /// <summary>
        /// The builder only returns the table; the caller appends it to the current space and
        /// registers it with the transaction before the commit.
        /// </summary>
        private static Table CreateTable(TestDrawing drawing, params Entity[] polylines)
        {
            Database db = drawing.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TableBuilderService builder = new TableBuilderService();
                Table table = builder.CreatePolylineTable(polylines.Select(p => p.ObjectId).ToList(), new Point3d(50, 0, 0), tr);
                BlockTableRecord btr = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                btr.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
                return table;
            }
        }

        /// <summary>
        /// Skips the first two rows, so in a table of two polylines the data is in rows 2 and 3.
        /// </summary>
        private static string[] Column(Table table, int column) =>
            Enumerable.Range(2, table.Rows.Count - 2).Select(r => table.Cells[r, column].TextString).ToArray();

        [Fact]
        public void TablePolyline_ValueCellsAreFieldsOnThePolylines()
        {
            var drawing = new TestDrawing();
            Polyline open = drawing.Pline(false, 0, 0, 10, 0, 10, 20);
            Polyline square = drawing.Pline(true, 0, 0, 10, 0, 10, 10, 0, 10);

            Table table = CreateTable(drawing, open, square);

            // Labels are numbered in selection order.
            Assert.Equal(new[] { "L-01", "L-02" }, Column(table, 0));
            Assert.Equal(new[] { "Comprimento (m)", "Área (m²)" }, Column(table, 1));
            // The open polyline is 10 + 20 = 30 long and is shown by length; the closed 10 × 10
            // square is shown by area, 100.
            Assert.Equal(new[] { "30.00", "100.00" }, Column(table, 2));
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var field = (Field)tr.GetObject(table.Cells[3, 2].FieldId, OpenMode.ForRead);
                // The value cell's field code names the polyline by its object id and the
                // property, here Area for the closed one.
                Assert.Contains($"_ObjId {square.ObjectId.OldIdPtr.ToInt64()}>%).Area", field.GetFieldCode());
                ((Polyline)tr.GetObject(open.ObjectId, OpenMode.ForWrite)).AddVertexAt(3, new Point2d(0, 20), 0, 0, 0);
                tr.Commit();
            }
            Assert.Equal("40.00", table.Cells[2, 2].TextString);
        }

        [Fact]
        public void TableAddLine_AppendsNumberedRowsWithFields()
        {
            var drawing = new TestDrawing();
            Table table = CreateTable(drawing, drawing.Pline(false, 0, 0, 10, 0));
            Polyline added = drawing.Pline(false, 0, 5, 0, 12.5);

            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                new TableBuilderService().AppendPolylinesToTable((Table)tr.GetObject(table.ObjectId, OpenMode.ForWrite), new[] { added.ObjectId }.ToList(), tr);
                tr.Commit();
            }

            Assert.Equal(new[] { "L-01", "L-02" }, Column(table, 0));
            // The appended line runs from (0, 5) to (0, 12.5), so its value is 7.50, and numbering
            // continues after L-01.
            Assert.Equal(new[] { "10.00", "7.50" }, Column(table, 2));
        }

        [Fact]
        public void TableSync_AfterAnErase_DropsTheRowRenumbersAndRefreshes()
        {
            var drawing = new TestDrawing();
            Polyline first = drawing.Pline(false, 0, 0, 10, 0);
            Polyline second = drawing.Pline(false, 0, 5, 20, 5);
            Polyline third = drawing.Pline(true, 0, 10, 3, 10, 3, 13, 0, 13);
            Table table = CreateTable(drawing, first, second, third);
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                tr.GetObject(first.ObjectId, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            // Once its polyline is erased, the field in the first value cell shows ####.
            Assert.Equal("####", table.Cells[2, 2].TextString);

            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                // SyncTable drops the row of the erased polyline and renumbers the remaining rows
                // from L-01.
                new TableBuilderService().SyncTable((Table)tr.GetObject(table.ObjectId, OpenMode.ForWrite), tr);
                tr.Commit();
            }

            Assert.Equal(new[] { "L-01", "L-02" }, Column(table, 0));
            // The second line is 20 long, and the closed 3 × 3 square is shown by area, 9.
            Assert.Equal(new[] { "20.00", "9.00" }, Column(table, 2));
        }
    }
}
