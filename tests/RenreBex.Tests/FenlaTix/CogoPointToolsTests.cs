using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using FenlaTix.Tools.BlockToCogoPoint;
using FenlaTix.Tools.FormatCogoPoints;
using Xunit;
using CivilApplication = Autodesk.Civil.ApplicationServices.CivilApplication;

namespace RenreBex.Tests.FenlaTix
{
    /// <summary>RENREBEX_CONVERT_COGOPOINTS and RENREBEX_FORMAT_COGOPOINTS, behind the licence check.</summary>
    [Collection("Drawing")]
    public class CogoPointToolsTests
    {
        /// <summary>
        /// Creates the block definition on first use, so later inserts of the same name share one
        /// record. Only a non-null desc adds a "desc" attribute.
        /// </summary>
        private static BlockReference Insert(TestDrawing drawing, string block, Point3d at, string desc = null)
        {
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(drawing.Database.BlockTableId, OpenMode.ForWrite);
                ObjectId recordId = table.Has(block) ? table[block] : table.Add(new BlockTableRecord { Name = block });
                var insert = new BlockReference(at, recordId);
                ((BlockTableRecord)tr.GetObject(drawing.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(insert);
                tr.AddNewlyCreatedDBObject(insert, true);
                if (desc != null) insert.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "desc", TextString = desc });
                tr.Commit();
                return insert;
            }
        }

        /// <summary>
        /// Reads through a throwaway transaction. Callers only read properties from the result.
        /// </summary>
        private static T Open<T>(TestDrawing drawing, ObjectId id) where T : DBObject
        {
            using (Transaction tr = drawing.Database.TransactionManager.StartTransaction())
                return (T)tr.GetObject(id, OpenMode.ForRead);
        }

        [Fact]
        public void BlockToCogoPoint_MakesAPointPerBlock_DescribedByItsDescAttribute_WithItsLayerStylesAndKey()
        {
            var drawing = new TestDrawing();
            // Three cases for the description. The attribute text is used when present. With no
            // attribute, the block name is expected. A blank attribute (" ") falls back to
            // PONTO_SEM_DESC.
            BlockReference described = Insert(drawing, "MARCO", new Point3d(10, 20, 3), "PV 1/A");
            BlockReference named = Insert(drawing, "MARCO", new Point3d(30, 40, 5));
            BlockReference blank = Insert(drawing, "MARCO", new Point3d(50, 60, 7), " ");
            // Not a block reference, so four handles give three points.
            Polyline line = drawing.Pline(false, 0, 0, 1, 1);

            string output = drawing.Run(BlockToCogoPoint.Convert,
                string.Join(" ", new Entity[] { described, named, blank, line }.Select(e => e.Handle.ToString())));

            Assert.Contains("SUCESSO: 3 pontos", output);
            CogoPoint[] points = drawing.All<CogoPoint>();
            // Points come out in the order the handles were given.
            Assert.Equal(new[] { "PV 1/A", "MARCO", "PONTO_SEM_DESC" }, points.Select(p => p.RawDescription));
            Assert.Equal(new[] { new Point3d(10, 20, 3), new Point3d(30, 40, 5), new Point3d(50, 60, 7) }, points.Select(p => p.Location));
            // Point numbers start at 1 and follow that order.
            Assert.Equal(new uint[] { 1, 2, 3 }, points.Select(p => p.PointNumber));

            CogoPoint point = points[0];
            // The "/" in "PV 1/A" becomes "_" in the layer name. The style and label style take
            // the ESTILO_ and RÓTULO_ prefixes on the same sanitised name.
            Assert.Equal("PV 1_A", point.Layer);
            Assert.Equal("ESTILO_PV 1_A", Open<PointStyle>(drawing, point.StyleId).Name);
            Assert.Equal(ColorMethod.ByBlock, Open<PointStyle>(drawing, point.StyleId).GetDisplayStylePlan(PointDisplayStyleType.Marker).Color.ColorMethod);
            var label = Open<LabelStyle>(drawing, point.LabelStyleId);
            Assert.Equal("RÓTULO_PV 1_A", label.Name);
            Assert.Equal("PV 1_A", label.Properties.Label.Layer.Value);
            var texts = label.GetComponents(LabelStyleComponentType.Text).Select(id => Open<LabelStyleTextComponent>(drawing, id)).ToArray();
            // Only the third text component is shown, and it carries the raw description.
            Assert.Equal(new[] { false, false, true }, texts.Select(t => t.General.Visible.Value));
            Assert.Equal("<[Raw Description(CP)]>", texts[2].Text.Contents.Value);

            var keys = PointDescriptionKeySetCollection.GetPointDescriptionKeySets(drawing.Database);
            // The key code keeps the unsanitised description ("PV 1/A") plus "*".
            var key = Open<PointDescriptionKey>(drawing, Open<PointDescriptionKeySet>(drawing, keys["FenlaTix_Keys"])["PV 1/A*"]);
            Assert.Equal(point.StyleId, key.StyleId);
            Assert.Equal(point.LayerId, key.LayerId);
            Assert.True(key.ApplyLabelStyleId);
        }

        [Fact]
        public void FormatCogoPoints_PutsEachDescriptionOnItsLayer_AndReusesWhatExists()
        {
            // Points takes x, y, z triples. This gives two MURO points and one with an empty
            // description.
            var points = new PointsDrawing().Points("MURO", 0, 0, 0, 5, 0, 0).Points("", 9, 9, 0);
            TestDrawing drawing = points.Drawing;

            string output = drawing.Run(FormatCogoPoints.Format, points.Handles);

            Assert.Contains("SUCESSO: 3 Cogo Points", output);
            CogoPoint[] formatted = drawing.All<CogoPoint>();
            // An empty description lands on PONTO_SEM_DESC, like a blank attribute in the
            // conversion.
            Assert.Equal(new[] { "MURO", "MURO", "PONTO_SEM_DESC" }, formatted.Select(p => p.Layer));
            // Points sharing a description share one style rather than getting a copy each.
            Assert.Equal(formatted[0].StyleId, formatted[1].StyleId);
            Assert.Equal(ColorMethod.ByLayer, Open<PointStyle>(drawing, formatted[0].StyleId).GetDisplayStylePlan(PointDisplayStyleType.Label).Color.ColorMethod);
            Assert.True(CivilApplication.ActiveDocument.Styles.LabelStyles.PointLabelStyles.LabelStyles.Contains("RÓTULO_PONTO_SEM_DESC"));
        }
    }
}
