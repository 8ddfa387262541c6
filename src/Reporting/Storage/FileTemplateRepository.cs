/*
 * Stores report templates as XML files, one per template, in a Report/Templates folder under the
 * user's application-data directory. The constructor fixes and creates that folder. List, Load and
 * Save build paths inside it and hand off to LoadFromPath and SaveToPath, which do the
 * XmlSerializer work and also accept any path. Save derives the file name from the template's
 * Name, while Load uses the given name as is.
 */
using Reporting.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;

namespace Reporting.Storage
{
    public class FileTemplateRepository : ITemplateRepository
    {
        public string TemplatesDirectory { get; }

        /// <summary>
        /// The folder is created up front so that Directory.EnumerateFiles in List does not throw
        /// on a first run.
        /// </summary>
        public FileTemplateRepository(string appName = "RenreBex")
        {
            TemplatesDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                appName, "Report", "Templates");
            Directory.CreateDirectory(TemplatesDirectory);
        }

        public IEnumerable<ReportTemplate> List()
        {
            // Enumeration is lazy, so each file is read only as the caller iterates, and the Where
            // drops any file that vanished in the meantime.
            return Directory.EnumerateFiles(TemplatesDirectory, "*.xml")
                .Select(f => LoadFromPath(f))
                .Where(x => x != null);
        }

        public ReportTemplate Load(string name)
        {
            string file = Path.Combine(TemplatesDirectory, $"{name}.xml");
            return LoadFromPath(file);
        }

        public void Save(ReportTemplate template)
        {
            string safe = MakeSafeFileName(template.Name);
            string file = Path.Combine(TemplatesDirectory, $"{safe}.xml");
            SaveToPath(template, file);
        }

        public void SaveToPath(ReportTemplate template, string filePath)
        {
            // The timestamp is set on the caller's own object before serialising.
            template.UpdatedAt = DateTime.Now;
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var ser = new XmlSerializer(typeof(ReportTemplate));
            using (var fs = File.Create(filePath))
                ser.Serialize(fs, template);
        }

        public ReportTemplate LoadFromPath(string filePath)
        {
            if (!File.Exists(filePath)) return null;
            var ser = new XmlSerializer(typeof(ReportTemplate));
            using (var fs = File.OpenRead(filePath))
                return (ReportTemplate)ser.Deserialize(fs);
        }

        private static string MakeSafeFileName(string name)
        {
            // Blank names fall back to "Template"; otherwise on Windows "Q1/Sales?" becomes
            // "Q1_Sales_", then surrounding spaces are trimmed.
            if (string.IsNullOrWhiteSpace(name)) return "Template";
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
