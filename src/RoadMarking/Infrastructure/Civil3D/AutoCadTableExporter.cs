/*
 * Writes quantity items into a new AutoCAD table entity in the current space. Export first asks
 * for an insertion point, then turns each enabled field setting into a column definition. Each
 * definition pairs a header and minimum width with a function that formats an item's value. The
 * table gets one title row, one header row and one row per item, with widths grown to fit the
 * longest text, striped data rows, a shared text style created on demand by GetOrCreateTextStyle,
 * and uniform borders. Everything is added and committed inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models.Quantity;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Colors;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RoadMarking.Infrastructure.Civil3D
{
    public class AutoCadTableExporter : ITableExporter
    {
        /// <summary>
        /// Items are written in list order. The fields settings decide which columns appear, always
        /// in the fixed order of the checks below. Cancelling the point prompt returns before any
        /// transaction starts.
        /// </summary>
        public void Export(string title, string style, List<QuantityItem> items, QuantityFieldSettings fields)
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            PromptPointResult pPtRes = ed.GetPoint("\nSelecione o ponto de inserção da tabela: ");
            if (pPtRes.Status != PromptStatus.OK) return;
            Point3d insertionPoint = pPtRes.Value;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Opened for write because the table is appended to whichever space is current,
                // model or a layout.
                var blockRecord = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Define Columns based on settings
                var cols = new List<ColDef>();
                // Null strings become empty cells, numbers use two decimals, and Tacha prints Sim
                // or Não. Width here is only the lower bound used by the width loop.
                if (fields.ShowID) cols.Add(new ColDef { Header = "ID", Width = 14, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.ID ?? "" });
                if (fields.ShowTipo) cols.Add(new ColDef { Header = "Tipo", Width = 22, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.Tipo ?? "" });
                if (fields.ShowComprimento) cols.Add(new ColDef { Header = "Comprimento", Width = 20, Alignment = CellAlignment.MiddleCenter, GetValue = i => i.Comprimento.ToString("F2") });
                if (fields.ShowLargura) cols.Add(new ColDef { Header = "Largura", Width = 16, Alignment = CellAlignment.MiddleCenter, GetValue = i => i.Largura.ToString("F2") });
                if (fields.ShowCadencia) cols.Add(new ColDef { Header = "Cadência", Width = 20, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.Cadencia ?? "" });
                if (fields.ShowArea) cols.Add(new ColDef { Header = "Área", Width = 16, Alignment = CellAlignment.MiddleCenter, GetValue = i => i.Area.ToString("F2") });
                if (fields.ShowCor) cols.Add(new ColDef { Header = "Cor", Width = 16, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.Cor ?? "" });
                if (fields.ShowMaterial) cols.Add(new ColDef { Header = "Material", Width = 24, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.Material ?? "" });
                if (fields.ShowQuantidade) cols.Add(new ColDef { Header = "Qtd", Width = 18, Alignment = CellAlignment.MiddleCenter, GetValue = i => i.Quantidade.ToString() });
                if (fields.ShowSituacao) cols.Add(new ColDef { Header = "Situação", Width = 22, Alignment = CellAlignment.MiddleLeft, GetValue = i => i.Situacao ?? "" });
                if (fields.ShowTacha) cols.Add(new ColDef { Header = "Tacha", Width = 14, Alignment = CellAlignment.MiddleCenter, GetValue = i => i.Tacha ? "Sim" : "Não" });

                // With no columns the method returns inside the using block without committing, so
                // nothing is written to the drawing.
                if (cols.Count == 0)
                {
                    ed.WriteMessage("\nNenhuma coluna selecionada.");
                    return;
                }

                Table tbl = new Table();
                tbl.TableStyle = db.Tablestyle; 
                
                // There are two extra rows: index 0 holds the title, index 1 the headers, and item
                // r lands on row r + 2. For example, three items give five rows.
                int rowCount = items.Count + 2;
                int colCount = cols.Count;
                tbl.SetSize(rowCount, colCount);
                tbl.Position = insertionPoint;

                // Set automatic widths based on content
                for (int i = 0; i < colCount; i++)
                {
                    // Starting from the header length means the estimate always covers at least
                    // the header text.
                    int maxTextLen = cols[i].Header.Length;
                    foreach (var item in items)
                    {
                        string text = cols[i].GetValue(item);
                        if (text != null && text.Length > maxTextLen)
                            maxTextLen = text.Length;
                    }
                    
                    // ~1.8 units per char + 6 units padding
                    double estimatedWidth = (maxTextLen * 1.8) + 6;
                    // Example: Comprimento has 11 characters, giving 11 × 1.8 + 6 = 25.8, which
                    // beats its minimum of 20. A Qtd column whose values are all 1 gives 3 × 1.8 +
                    // 6 = 11.4, so its minimum of 18 wins.
                    tbl.Columns[i].Width = Math.Max(cols[i].Width, estimatedWidth); 
                }

                // Ensure Text Style exists and get its ID
                ObjectId txtStyleId = GetOrCreateTextStyle(db, tr);

                // Title row
                tbl.Cells[0, 0].TextString = title;
                tbl.Cells[0, 0].Alignment = CellAlignment.MiddleCenter;
                tbl.Cells[0, 0].TextHeight = 3.5;
                tbl.Cells[0, 0].BackgroundColor = Color.FromColorIndex(ColorMethod.ByAci, 8);
                tbl.Cells[0, 0].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, 7);
                tbl.Rows[0].Height = 7;

                // Header row
                for (int c = 0; c < colCount; c++)
                {
                    tbl.Cells[1, c].TextString = cols[c].Header;
                    tbl.Cells[1, c].Alignment = CellAlignment.MiddleCenter;
                    tbl.Cells[1, c].TextHeight = 2.5;
                    tbl.Cells[1, c].BackgroundColor = Color.FromColorIndex(ColorMethod.ByAci, 252);
                    tbl.Cells[1, c].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, 250);
                }
                tbl.Rows[1].Height = 7;
                
                // Data rows
                for (int r = 0; r < items.Count; r++)
                {
                    int rowIndex = r + 2;
                    var item = items[r];
                    tbl.Rows[rowIndex].Height = 7;
                    
                    // Striped Rows
                    Color rowBg = r % 2 != 0 ? Color.FromColorIndex(ColorMethod.ByAci, 253) : Color.FromColorIndex(ColorMethod.ByAci, 254);
                    Color contentFg = Color.FromColorIndex(ColorMethod.ByAci, 250);

                    for (int c = 0; c < colCount; c++)
                    {
                        var cell = tbl.Cells[rowIndex, c];
                        cell.TextString = cols[c].GetValue(item);
                        cell.Alignment = cols[c].Alignment;
                        cell.TextHeight = 2.5;
                        cell.BackgroundColor = rowBg;
                        cell.ContentColor = contentFg;
                    }
                }

                // Apply shared text style
                tbl.Cells.TextStyleId = txtStyleId;

                // Borders
                var entireItemsRange = tbl.Cells;
                entireItemsRange.Borders.Top.LineWeight    = LineWeight.LineWeight035;
                entireItemsRange.Borders.Bottom.LineWeight = LineWeight.LineWeight035;
                entireItemsRange.Borders.Left.LineWeight   = LineWeight.LineWeight035;
                entireItemsRange.Borders.Right.LineWeight  = LineWeight.LineWeight035;
                entireItemsRange.Borders.Top.Color         = Color.FromColorIndex(ColorMethod.ByAci, 8);
                entireItemsRange.Borders.Bottom.Color      = Color.FromColorIndex(ColorMethod.ByAci, 8);
                entireItemsRange.Borders.Left.Color        = Color.FromColorIndex(ColorMethod.ByAci, 8);
                entireItemsRange.Borders.Right.Color       = Color.FromColorIndex(ColorMethod.ByAci, 8);
                entireItemsRange.Borders.Horizontal.Color  = Color.FromColorIndex(ColorMethod.ByAci, 8);
                entireItemsRange.Borders.Vertical.Color    = Color.FromColorIndex(ColorMethod.ByAci, 8);

                entireItemsRange.Borders.Horizontal.LineWeight = LineWeight.LineWeight018;
                entireItemsRange.Borders.Vertical.LineWeight   = LineWeight.LineWeight018;

                // Recomputes the table layout from the sizes and content set above before the
                // entity is appended and registered with the transaction.
                tbl.GenerateLayout();
                blockRecord.AppendEntity(tbl);
                tr.AddNewlyCreatedDBObject(tbl, true);

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the id of the text style named RoadMarking_Quantitativos, creating it with the
        /// arial.ttf font when it is missing. The style table is upgraded to write only on the
        /// create path. The new record is registered with the caller's transaction, so it exists
        /// only if that transaction commits.
        /// </summary>
        private ObjectId GetOrCreateTextStyle(Database db, Transaction tr)
        {
            var styleTable = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            string name = "RoadMarking_Quantitativos";
            if (!styleTable.Has(name))
            {

                styleTable.UpgradeOpen();
                var record = new TextStyleTableRecord();
                record.Name = name;
                record.FileName = "arial.ttf";
                ObjectId id = styleTable.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                return id;
            }
            return styleTable[name];
        }

        /// <summary>
        /// One table column: its header text, minimum width, data-cell alignment, and the function
        /// that formats an item into cell text.
        /// </summary>
        private class ColDef
        {
            public string Header { get; set; }
            public double Width { get; set; }
            public CellAlignment Alignment { get; set; }
            public Func<QuantityItem, string> GetValue { get; set; }
        }
    }
}
