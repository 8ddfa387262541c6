using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using iTextSharp.text.pdf;
using RenreBex.Commands;
using Xunit;
using CivilTable = Autodesk.Civil.DatabaseServices.Table;

namespace RenreBex.Tests.FenlaTix
{
    /// <summary>RENREBEX_TABLE_EXPORT: a drawing table to PDF, CSV and XLSX beside the saved drawing, each file read back.</summary>
    [Collection("Drawing")]
    public class TableExportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder. Dispose deletes
        /// it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "renrebex-export-" + Guid.NewGuid().ToString("N"));
        private readonly TestDrawing _drawing = new TestDrawing();

        public TableExportTests()
        {
            Directory.CreateDirectory(_folder);
            _drawing.Database.Filename = Path.Combine(_folder, "Projeto.dwg");
            File.WriteAllText(_drawing.Database.Filename, "");
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>An AutoCAD table: title, headers, then two rows of data.</summary>
        private Table AutoCadTable()
        {
            var table = new Table();
            table.SetSize(4, 3);
            // Row 0 is the title and row 1 the headers. "10,5" and "\"a\"" exercise CSV quoting.
            string[][] cells = { new[] { "Pontos Norte", "", "" }, new[] { "Ponto", "X", "Y" }, new[] { "1", "10,5", "20" }, new[] { "2", "\"a\"", "30" } };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 3; c++) table.Cells[r, c].TextString = cells[r][c];
            return _drawing.Add(table);
        }

        private string Export(string format, Entity picked) =>
            _drawing.Run(new CommandExportTable().ExportTableCommand, format, picked.Handle.ToString());

        [Fact]
        public void Csv_WritesHeadersAndRows_Quoted_BesideTheDrawing()
        {
            string output = Export("CSV", AutoCadTable());

            string path = Path.Combine(_folder, "Pontos Norte.csv");
            Assert.Contains("concluída com sucesso em: " + path, output);
            // The title row is not written. The file is named after it instead. A comma forces
            // quotes, and inner quotes double: "a" becomes """a""".
            Assert.Equal(new[] { "Ponto,X,Y", "1,\"10,5\",20", "2,\"\"\"a\"\"\",30" }, File.ReadAllLines(path, Encoding.UTF8));
        }

        [Fact]
        public void Excel_WritesTheTitleHeadersAndCellsAsText()
        {
            Export("EXCEL", AutoCadTable());

            using (var workbook = new XLWorkbook(Path.Combine(_folder, "Pontos Norte.xlsx")))
            {
                IXLWorksheet sheet = workbook.Worksheet(1);
                Assert.Equal("Pontos Norte", sheet.Name);
                Assert.Equal("Pontos Norte", sheet.Cell(1, 1).GetString());
                Assert.True(sheet.Cell(1, 1).IsMerged());
                Assert.Equal(new[] { "Ponto", "X", "Y" }, Enumerable.Range(1, 3).Select(c => sheet.Cell(2, c).GetString()));
                Assert.True(sheet.Cell(2, 1).Style.Font.Bold);
                Assert.Equal("20", sheet.Cell(3, 3).GetString());
                // The text format "@" keeps "20" a string instead of a number.
                Assert.Equal("@", sheet.Cell(3, 3).Style.NumberFormat.Format);
            }
        }

        [Fact]
        public void Pdf_WritesTheTitleAndEveryCell()
        {
            Export("PDF", AutoCadTable());

            var reader = new PdfReader(Path.Combine(_folder, "Pontos Norte.pdf"));
            // Text drawn on the page shows as a literal string in parentheses in the page content
            // stream.
            string page = Encoding.GetEncoding(1252).GetString(reader.GetPageContent(1));
            reader.Close();
            foreach (string text in new[] { "Pontos Norte", "Ponto", "10,5", "30" }) Assert.Contains("(" + text + ")", page);
        }

        [Fact]
        public void CivilTable_IsReadFromWhatItsStyleShows_AndTheStyleIsPutBack()
        {
            var table = new CivilTable { Title = "Volumes", Position = new Point3d(100, 50, 0) };
            table.Headers.AddRange(new[] { "Estaca", "Corte", "Aterro" });
            table.Rows.Add(new[] { "0+000", "12.5", "0.0" });
            table.Rows.Add(new[] { "0+020", "8.1", "3.2" });
            _drawing.Add(table);

            Export("CSV", table);

            Assert.Equal(new[] { "Estaca,Corte,Aterro", "0+000,12.5,0.0", "0+020,8.1,3.2" }, File.ReadAllLines(Path.Combine(_folder, "Volumes.csv")));
            var exploded = new DBObjectCollection();
            table.Explode(exploded);
            var pieces = new DBObjectCollection();
            ((Entity)exploded[0]).Explode(pieces);
            // Exploding twice gives 1 + 3 + 3 + 6 + 6 = 19 pieces after the export.
            Assert.Equal(1 + 3 + 3 + 6 + 6, pieces.Count);
        }

        [Fact]
        public void UnsavedDrawing_ExportsToMyDocuments()
        {
            // An empty file name means unsaved, so the export goes to My Documents. It is deleted
            // in finally because the folder cleanup does not reach it.
            _drawing.Database.Filename = "";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Pontos Norte.csv");
            try
            {
                Assert.Contains(path, Export("CSV", AutoCadTable()));
                Assert.True(File.Exists(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void PickingSomethingElse_IsReportedOnTheCommandLine()
        {
            string output = Export("CSV", _drawing.Pline(false, 0, 0, 1, 1));

            Assert.Contains("Erro ao exportar tabela: O objeto selecionado não é um tipo de tabela suportado.", output);
            // Only Projeto.dwg remains, so a failed export writes no file.
            Assert.Single(Directory.GetFiles(_folder));
        }
    }
}
