/*
 * Holds the 2D conversion and 3D projection options and saves them as XML in a per-user
 * ApplicationData folder. Load returns the saved values, or a fresh default instance when the file
 * is missing, unreadable or yields null. Save creates the folder and overwrites the file. Both
 * methods swallow every exception, so callers get no signal of failure.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace RoadMarking.Core.Models
{
    /// <summary>
    /// XmlSerializer builds this through the parameterless constructor and sets only the elements
    /// found in the file, so options missing from an older file keep these defaults.
    /// </summary>
    public class ProjectionSettings
    {
        // Property Sets - Conversão 2D
        public string TargetPropertySetName2D { get; set; } = "RenreBex_Sinalizacao_2D";
        public string TargetLayer2D { get; set; } = "Sinalizacao_2D";
        public double DeltaElevation { get; set; } = 0.02;
        public double SampleStep { get; set; } = 0.5;

        // Property Sets - Projeção 3D
        public string TargetPropertySetName3D { get; set; } = "RenreBex_Sinalizacao_3D";
        public string TargetLayer3D { get; set; } = "Sinalizacao_3D";
        public bool DetailedProjection { get; set; } = true;
    }

    public static class SettingsManager
    {
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "RenreBex", "RoadMarking", "Settings.xml");

        public static ProjectionSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var serializer = new XmlSerializer(typeof(ProjectionSettings));
                    using (var reader = new StreamReader(SettingsPath))
                    {
                        return (ProjectionSettings)serializer.Deserialize(reader) ?? new ProjectionSettings();
                    }
                }
            }
            catch { }
            return new ProjectionSettings();
        }

        public static void Save(ProjectionSettings settings)
        {
            try
            {
                var dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var serializer = new XmlSerializer(typeof(ProjectionSettings));
                using (var writer = new StreamWriter(SettingsPath))
                {
                    serializer.Serialize(writer, settings);
                }
            }
            catch { }
        }
    }
}
