/*
 * Keeps the list of marking materials and each strategy's chosen material, saved as XML in its own
 * ApplicationData folder. Load reads the file, or starts empty when it is missing or unreadable.
 * It then seeds four default materials if the list is empty and removes duplicate names. The get
 * and set methods look up and edit the mappings by strategy name, and Save writes the whole object
 * back.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System;

namespace RoadMarking.Core.Models
{
    public class StrategyMaterialMapping
    {
        public string StrategyName { get; set; }
        public string MaterialName { get; set; }
    }

    public class MarkingMaterialSettings
    {
        public MarkingMaterialSettings()
        {
            Materials = new List<string>();
            Mappings = new List<StrategyMaterialMapping>();
        }

        public List<string> Materials { get; set; }
        public List<StrategyMaterialMapping> Mappings { get; set; }

        public void PopulateDefaultsIfEmpty()
        {
            // Defaults are added only to an empty list, so a list with any entries is left alone.
            if (Materials.Count == 0)
            {
                Materials.Add("Tinta Acrílica");
                Materials.Add("Tinta Retrorrefletiva");
                Materials.Add("Termoplástico");
                Materials.Add("Plástico a Frio");
            }
        }
        
        public string GetMaterialForStrategy(string strategyName, string defaultMaterialFallback)
        {
            // Uses the first mapping whose name matches exactly and case-sensitively. With no
            // match, the caller's fallback is returned.
            var mapping = Mappings.Find(m => m.StrategyName == strategyName);
            return mapping != null ? mapping.MaterialName : defaultMaterialFallback;
        }
        
        public void SetMaterialForStrategy(string strategyName, string materialName)
        {
            // Updates the first match in place or appends a new mapping, so repeated calls for one
            // strategy add no second entry.
            var mapping = Mappings.Find(m => m.StrategyName == strategyName);
            if (mapping != null)
                mapping.MaterialName = materialName;
            else
                Mappings.Add(new StrategyMaterialMapping { StrategyName = strategyName, MaterialName = materialName });
        }
    }

    public static class MarkingMaterialManager
    {
        private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoadMarking", "MarkingMaterialSettings.xml");

        public static MarkingMaterialSettings Load()
        {
            MarkingMaterialSettings settings = null;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var serializer = new XmlSerializer(typeof(MarkingMaterialSettings));
                    using (var reader = new StreamReader(SettingsPath))
                    {
                        settings = (MarkingMaterialSettings)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception) { /* ignora corrompidos */ }
            
            if (settings == null)
                settings = new MarkingMaterialSettings();
                
            // Defaults are seeded before de-duplication. Duplicates are dropped, keeping each
            // first occurrence in the original order. Mappings are not de-duplicated.
            settings.PopulateDefaultsIfEmpty();
            
            // Clean up duplicate materials
            var validMaterials = new List<string>();
            foreach (var m in settings.Materials)
            {
                if (!validMaterials.Contains(m))
                    validMaterials.Add(m);
            }
            settings.Materials = validMaterials;
            
            return settings;
        }

        public static void Save(MarkingMaterialSettings settings)
        {
            try
            {
                string dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var serializer = new XmlSerializer(typeof(MarkingMaterialSettings));
                using (var writer = new StreamWriter(SettingsPath))
                {
                    serializer.Serialize(writer, settings);
                }
            }
            catch (Exception) { }
        }
    }
}
