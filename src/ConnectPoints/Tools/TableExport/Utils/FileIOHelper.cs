/*
 * Builds output paths: a table title is turned into a valid file name and placed in the drawing's
 * folder, or in the user's Documents folder when the drawing's file does not exist on disk.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.IO;

namespace ConnectPoints.Tools.TableExport.Utils
{
    public static class FileIOHelper
    {
        public static string CleanFileName(string name)
        {
            // Each invalid character becomes '-', so "Lotes 1/2" becomes "Lotes 1-2".
            if (string.IsNullOrWhiteSpace(name)) return "Tabela";
            foreach (var caractere in Path.GetInvalidFileNameChars())
                name = name.Replace(caractere, '-');
            return name.Trim();
        }

        public static string GetOutputPath(Database db, string fileName, string extension)
        {
            string folder;
            // File.Exists also covers a drawing whose Filename is set but has no file on disk.
            if (!string.IsNullOrWhiteSpace(db.Filename) && File.Exists(db.Filename))
            {
                folder = Path.GetDirectoryName(db.Filename);
            }
            else
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            return Path.Combine(folder, fileName + extension);
        }
    }
}
