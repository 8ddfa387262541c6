/*
 * Loads and saves QuantityFieldSettings as XML in a per-user ApplicationData file. A missing or
 * unreadable file gives a default instance, and save errors are silently ignored.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using RoadMarking.Core.Models.Quantity;

namespace RoadMarking.Core.Quantities
{
    public static class QuantitySettingsManager
    {
        private static readonly string SettingsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RoadMarking",
            "QuantitySettings.xml");

        public static QuantityFieldSettings Load()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(QuantityFieldSettings));
                    using (StreamReader reader = new StreamReader(SettingsFilePath))
                    {
                        return (QuantityFieldSettings)serializer.Deserialize(reader);
                    }
                }
            }
            catch { }

            return new QuantityFieldSettings(); // Retorna o padrão caso não exista ou ocorra erro
        }

        public static void Save(QuantityFieldSettings settings)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so no existence
                // check is needed first.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
                XmlSerializer serializer = new XmlSerializer(typeof(QuantityFieldSettings));
                // StreamWriter overwrites any existing file. A failure is swallowed, so callers
                // cannot tell whether the save took effect.
                using (StreamWriter writer = new StreamWriter(SettingsFilePath))
                {
                    serializer.Serialize(writer, settings);
                }
            }
            catch { }
        }
    }
}
