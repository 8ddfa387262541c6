/*
 * Keeps one rich-text template per surface type as a XAML package file under the user's roaming
 * application data, for example ...\FenlaTix\SurfaceReportTemplates\TinSurface.xamlpkg. Save
 * overwrites that file. LoadOrCreate reads it back into a new FlowDocument and returns an empty
 * one when the file is missing or cannot be read.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace FenlaTix.Tools.SurfaceReport.Services
{
    public sealed class TemplateStorageService
    {
        private readonly string _baseFolder;

        public TemplateStorageService(string appName = "FenlaTix")
        {
            _baseFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appName,
                "SurfaceReportTemplates");

            // Creating the folder up front means Save never fails because the directory is
            // missing; the call does nothing if the folder already exists.
            Directory.CreateDirectory(_baseFolder);
        }

        private string GetPath(string surfaceType) => Path.Combine(_baseFolder, surfaceType + ".xamlpkg");

        public void Save(string surfaceType, FlowDocument doc)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            var path = GetPath(surfaceType);
            // The range spans the whole document, so all of its content is written with its
            // formatting.
            var range = new TextRange(doc.ContentStart, doc.ContentEnd);

            // FileMode.Create truncates an existing template, and FileShare.Read still lets
            // readers open the file while it is written.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                range.Save(fs, DataFormats.XamlPackage);
            }
        }

        public FlowDocument LoadOrCreate(string surfaceType)
        {
            var path = GetPath(surfaceType);
            var doc = new FlowDocument();

            if (!File.Exists(path))
                return doc;

            try
            {
                // Loading into a range that covers the new empty document replaces all of its
                // content.
                var range = new TextRange(doc.ContentStart, doc.ContentEnd);
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    range.Load(fs, DataFormats.XamlPackage);
                    return doc;
                }
            }
            catch
            {
                // Se o arquivo estiver antigo/corrompido, devolve vazio (sem quebrar o AutoCAD)
                return new FlowDocument();
            }
        }

        public bool Exists(string surfaceType) => File.Exists(GetPath(surfaceType));
    }
}
