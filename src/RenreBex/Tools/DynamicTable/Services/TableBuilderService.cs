using System.Collections.Generic;
using RenreBex.Tools.Core.Utils;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace RenreBex.Tools.DynamicTable.Services
{
    public class TableBuilderService
    {
        /// <summary>
        /// Builds the table in memory only; the caller must append it to a block table record and
        /// commit tr. Row 0 is the title, row 1 the header, and data starts at row 2.
        /// </summary>
        public Table CreatePolylineTable(List<ObjectId> polylineIds, Point3d insertionPoint, Transaction tr)
        {
            Logger.Info($"Iniciando criação da tabela dinâmica estilizada para {polylineIds.Count} polilinhas.");

            var table = new Table();
            var db = Application.DocumentManager.MdiActiveDocument.Database;

            // Define o Table Style nativo do CAD
            table.TableStyle = db.Tablestyle;
            table.Position = insertionPoint;

            // Métricas do Layout
            int count = polylineIds.Count;
            // Rows are sized for every id, but ids that do not open as an Entity are skipped,
            // which leaves empty trailing rows.
            int rows = count + 2; // +1 Título, +1 Header
            int cols = 3;         // Item, Medição, Valor
            table.SetSize(rows, cols);

            // Larguras Ajustadas para Evitar Overflow de Texto
            table.Columns[0].Width = 20.0;
            table.Columns[1].Width = 35.0; // "Comprimento (m)" cabe confortavelmente
            table.Columns[2].Width = 45.0; // Expressão gigante cabe na coluna

            // Formatação Base
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                }
            }

            // 1. Título da Tabela
            table.Cells[0, 0].TextString = "QUADRO DE QUANTITATIVOS";
            table.Cells[0, 0].TextHeight = 4.0;
            table.Cells[0, 0].BackgroundColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 254);
            table.Cells[0, 0].ContentColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 250);
            table.Rows[0].Height = 10.0;

            // 2. Cabeçalho das Colunas Traduzido
            table.Cells[1, 0].TextString = "Item";
            table.Cells[1, 1].TextString = "Medição";
            table.Cells[1, 2].TextString = "Valor";
            for (int c = 0; c < cols; c++)
            {
                table.Cells[1, c].TextHeight = 3.0;
                table.Cells[1, c].BackgroundColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 254);
                table.Cells[1, c].ContentColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 250);
            }
            table.Rows[1].Height = 8.0;

            // 3. Linhas de Dados Injetando Campo Dinâmico
            int currentRow = 2;
            int lineNumber = 1;

            foreach (var id in polylineIds)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;

                bool isClosed = false;
                // Any other entity type counts as open, so its Length property is requested.
                if (ent is Polyline pl) isClosed = pl.Closed;
                else if (ent is Polyline3d pl3d) isClosed = pl3d.Closed;

                // Extrai o inteiro seguro (unpack) do ObjectId
                long oldId = id.OldIdPtr.ToInt64();

                string medicao;
                string valor;

                if (isClosed)
                {
                    // Closed shapes show area and open ones show length; the field reads the live
                    // property, so values follow later edits to the shape.
                    medicao = "Área (m²)";
                    // Propriedade de área (.Area)
                    valor = $"%<\\AcObjProp Object(%<\\_ObjId {oldId}>%).Area \\f \"%lu2%pr2\">%";
                }
                else
                {
                    medicao = "Comprimento (m)";
                    // A propriedade armazenada (.Length)
                    valor = $"%<\\AcObjProp Object(%<\\_ObjId {oldId}>%).Length \\f \"%lu2%pr2\">%";
                }

                // D2 pads to two digits, so L-01 through L-99; from 100 onward the label simply
                // grows to L-100.
                table.Cells[currentRow, 0].TextString = $"L-{lineNumber:D2}";
                table.Cells[currentRow, 1].TextString = medicao;
                table.Cells[currentRow, 2].TextString = valor;

                for (int c = 0; c < cols; c++)
                {
                    table.Cells[currentRow, c].TextHeight = 2.5;
                }

                table.Rows[currentRow].Height = 7.0;

                currentRow++;
                lineNumber++;
            }

            // Avalia a expressão matemática para preencher os valores na tela do CAD
            table.GenerateLayout();
            Logger.Info("Tabela gerada com novo layout estilizado e loop seguro.");
            return table;
        }

        /// <summary>
        /// Appends a list of new polylines to an existing table.
        /// </summary>
        public void AppendPolylinesToTable(Table tb, List<ObjectId> polylineIds, Transaction tr)
        {
            Logger.Info($"Adicionando {polylineIds.Count} novas polilinhas à tabela existente (ObjectId: {tb.ObjectId}).");

            // Assumes exactly the two header rows, so a table with 5 rows yields lineNumber 4 for
            // the next row, continuing L-01 through L-03.
            int lineNumber = tb.Rows.Count - 2 + 1;

            foreach (var id in polylineIds)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null) continue;

                bool isClosed = false;
                if (ent is Polyline pl) isClosed = pl.Closed;
                else if (ent is Polyline3d pl3d) isClosed = pl3d.Closed;

                long oldId = id.OldIdPtr.ToInt64();
                string medicao;
                string valor;

                if (isClosed)
                {
                    medicao = "Área (m²)";
                    valor = $"%<\\AcObjProp Object(%<\\_ObjId {oldId}>%).Area \\f \"%lu2%pr2\">%";
                }
                else
                {
                    medicao = "Comprimento (m)";
                    valor = $"%<\\AcObjProp Object(%<\\_ObjId {oldId}>%).Length \\f \"%lu2%pr2\">%";
                }

                // Insert the row and populate it
                tb.InsertRows(tb.Rows.Count, 7.0, 1);
                int newRow = tb.Rows.Count - 1;

                tb.Cells[newRow, 0].TextString = $"L-{lineNumber:D2}";
                tb.Cells[newRow, 1].TextString = medicao;
                tb.Cells[newRow, 2].TextString = valor;

                // New rows do not inherit the formatting applied at creation, so alignment and
                // height are set again here.
                for (int c = 0; c < tb.Columns.Count; c++)
                {
                    tb.Cells[newRow, c].Alignment = CellAlignment.MiddleCenter;
                    tb.Cells[newRow, c].TextHeight = 2.5;
                }

                lineNumber++;
            }

            // Re-evaluate all Fields in the table to update the lengths/areas
            tb.GenerateLayout();
            Logger.Info("Linhas adicionadas à tabela com sucesso.");
        }

        /// <summary>
        /// Syncs the table with the actual drawing entities. Removes rows if entity is deleted and updates IDs.
        /// </summary>
        public void SyncTable(Table tb, Transaction tr)
        {
            Logger.Info($"Sincronizando tabela (ObjectId: {tb.ObjectId}). Verificando objetos deletados e atualizando valores.");

            // Iterate backwards to allow safe deletion of rows
            for (int r = tb.Rows.Count - 1; r >= 2; r--)
            {
                bool needsDeletion = false;

                // The Field ID lives in the Value cell (Column 2) of the data rows
                ObjectId fieldId = tb.Cells[r, 2].FieldId;

                // A data row with no field, such as one edited by hand into plain text, is treated
                // as orphaned and removed.
                if (fieldId.IsNull)
                {
                    needsDeletion = true;
                }
                else
                {
                    Field field = tr.GetObject(fieldId, OpenMode.ForRead) as Field;
                    if (field != null)
                    {
                        // The Field Code looks like: "%<\AcObjProp Object(%<\_ObjId 12345678>%).Area..."
                        string fieldCode = field.GetFieldCode();

                        // Use Regex to safely pull the Object ID number out of the Field Code
                        var match = System.Text.RegularExpressions.Regex.Match(fieldCode, @"_ObjId\s+(\d+)");

                        if (match.Success)
                        {
                            // Rebuilds the id from the raw pointer value written by
                            // CreatePolylineTable and AppendPolylinesToTable, so it only resolves
                            // within the same session as the one that wrote the field.
                            long oldIdVal = long.Parse(match.Groups[1].Value);
                            ObjectId sourceId = new ObjectId(new System.IntPtr(oldIdVal));

                            // CHECK: Did the user erase the original polyline on screen?
                            if (!sourceId.IsValid || sourceId.IsErased || sourceId.IsEffectivelyErased)
                            {
                                needsDeletion = true;
                            }
                            else
                            {
                                // The entity still exists! Force the Field to re-evaluate to get the new updated Area/Length
                                field.UpgradeOpen();
                                field.Evaluate((int)FieldEvaluationContext.Regen, tb.Database);
                            }
                        }
                        else
                        {
                            needsDeletion = true; // Fallback if the string was corrupted
                        }
                    }
                }

                if (needsDeletion)
                {
                    tb.DeleteRows(r, 1);
                    Logger.Info($"Linha {r} removida: a polilinha base foi deletada do CAD.");
                }
            }

            // Re-Number the remaining rows sequentially (L-01, L-02, L-03...) after deletions
            int newNum = 1;
            for (int r = 2; r < tb.Rows.Count; r++)
            {
                tb.Cells[r, 0].TextString = $"L-{newNum:D2}";
                newNum++;
            }

            tb.GenerateLayout();
            Logger.Info("Sincronização da tabela concluída com sucesso.");
        }
    }
}
