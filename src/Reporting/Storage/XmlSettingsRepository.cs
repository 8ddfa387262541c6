/*
 * Keeps one ReportFormatSettings object as an XML file in an application-data subfolder. Load
 * reads it back and Save overwrites it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Reporting.Models;

namespace Reporting.Storage
{
    public class XmlSettingsRepository : ISettingsRepository
    {
        private readonly string _settingsFilePath;

        /// <summary>
        /// Only the folder is created here; the file itself first appears on Save.
        /// </summary>
        public XmlSettingsRepository()
        {
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RenreBex");

            // Ensure directory exists
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);

            _settingsFilePath = Path.Combine(appDataPath, "ReportSettings.xml");
        }

        // LOAD SETTINGS
        public ReportFormatSettings Load()
        {
            // With no file yet, callers get a fresh default instance.
            if (!File.Exists(_settingsFilePath))
                return new ReportFormatSettings();

            // Unreadable or malformed XML also falls back to defaults instead of throwing to the
            // caller.
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(ReportFormatSettings));
                using (FileStream fs = new FileStream(_settingsFilePath, FileMode.Open, FileAccess.Read))
                {
                    return (ReportFormatSettings)ser.Deserialize(fs);
                }
            }
            catch
            {
                return new ReportFormatSettings();
            }
        }

        // SAVE SETTINGS
        public void Save(ReportFormatSettings settings)
        {
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(ReportFormatSettings));
                // FileMode.Create truncates an existing file, so no trailing bytes from a longer
                // earlier version remain.
                using (FileStream fs = new FileStream(_settingsFilePath, FileMode.Create, FileAccess.Write))
                {
                    ser.Serialize(fs, settings);
                }
            }
            catch
            {
            }
        }
    }
}
