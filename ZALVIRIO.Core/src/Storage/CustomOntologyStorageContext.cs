/*
 * Persists custom ontology definitions (kinds, relationships and properties) as three separate
 * JSON files. Load records the three paths, then reads each file that exists and is non-empty,
 * deserializes it as a list and registers it with the ontology graph of the SystemInformationModel
 * singleton. Save writes back to the paths that Load recorded, so Load must run first. Save keeps
 * only the index entries flagged IsCustomOntologyType. A failure in one category does not stop the
 * other two.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;
using ZALVIRIO.Semantic.Ontology;

namespace ZALVIRIO.Storage
{
    public static class CustomOntologyStorageContext
    {
        /// <summary>
        /// Set only by Load and read by Save. If Save runs before Load, these are null,
        /// File.WriteAllText throws, and the catch makes Save return false for that category.
        /// </summary>
        private static string? _kindDefinitionsPath;
        private static string? _relDefinitionsPath;
        private static string? _propDefinitionsPath;

        public static void Load(string kindDefinitionsPath, string relDefinitionsPath, string propDefinitionsPath)
        {
            _kindDefinitionsPath = kindDefinitionsPath;
            _relDefinitionsPath = relDefinitionsPath;
            _propDefinitionsPath = propDefinitionsPath;

            // A missing file is skipped, and an empty file is treated as having no definitions.
            // Either way, nothing is registered for that category.
            if (File.Exists(kindDefinitionsPath))
            {
                // Read, parse and registration errors are all swallowed without logging. A bad
                // kinds file leaves kinds unregistered, but relationships and properties still
                // load.
                try
                {
                    string fileText = File.ReadAllText(kindDefinitionsPath);
                    if (fileText.Length > 0)
                    {
                        List<AppEntityKindDefinition> kinds = JsonConvert.DeserializeObject<List<AppEntityKindDefinition>>(fileText);
                        SystemInformationModel.Instance.OntologyGraph.RegisterKinds(kinds, false);
                    }
                }
                catch { }
            }
            if (File.Exists(relDefinitionsPath))
            {
                try
                {
                    string fileText = File.ReadAllText(relDefinitionsPath);
                    if (fileText.Length > 0)
                    {
                        List<AppRelationshipDefinition> rels = JsonConvert.DeserializeObject<List<AppRelationshipDefinition>>(fileText);
                        SystemInformationModel.Instance.OntologyGraph.RegisterRelationships(rels);
                    }
                }
                catch { }
            }
            if (File.Exists(propDefinitionsPath))
            {
                try
                {
                    string fileText = File.ReadAllText(propDefinitionsPath);
                    if (fileText.Length > 0)
                    {
                        List<AppPropertyDefinition> props = JsonConvert.DeserializeObject<List<AppPropertyDefinition>>(fileText);
                        SystemInformationModel.Instance.OntologyGraph.RegisterProperties(props);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true only if all three files were written. Each category is tried even after an
        /// earlier one fails.
        /// </summary>
        public static bool Save()
        {
            bool result = true;
            {
                List<AppEntityKindDefinition> kinds = new List<AppEntityKindDefinition>();
                // Custom kinds are the keys of KindsIndex and are converted with
                // ToAppEntityKindDefinition. Relationships and properties, below, are index values
                // and are stored as they are.
                foreach (var item in SystemInformationModel.Instance.OntologyGraph.KindsIndex)
                {
                    if (item.Key.IsCustomOntologyType == false) continue;
                    kinds.Add(item.Key.ToAppEntityKindDefinition());
                }
                try
                {
                    string? fileText = JsonConvert.SerializeObject(kinds, Formatting.Indented);
                    // Overwrites the whole file. If no custom kinds exist, the file holds an empty
                    // JSON array.
                    File.WriteAllText(_kindDefinitionsPath, fileText);
                }
                catch
                {
                    // Failures are logged and recorded in result rather than thrown, so Save moves
                    // on to relationships.
                    result = false;
                    ZALVIRIO.Log.Error("Failed to save custom kinds");
                }
            }
            {
                List<AppRelationshipDefinition> rels = new List<AppRelationshipDefinition>();
                foreach (var item in SystemInformationModel.Instance.OntologyGraph.RelationshipsIndex)
                {
                    if (item.Value.IsCustomOntologyType == false) continue;
                    rels.Add(item.Value);
                }
                try
                {
                    string? fileText = JsonConvert.SerializeObject(rels, Formatting.Indented);
                    File.WriteAllText(_relDefinitionsPath, fileText);
                }
                catch
                {
                    result = false;
                    ZALVIRIO.Log.Error("Failed to save custom relationships");
                };
            }
            {
                List<AppPropertyDefinition> props = new List<AppPropertyDefinition>();
                foreach (var item in SystemInformationModel.Instance.OntologyGraph.PropertiesIndex)
                {
                    if (item.Value.IsCustomOntologyType == false) continue;
                    props.Add(item.Value);
                }
                try
                {
                    string? fileText = JsonConvert.SerializeObject(props, Formatting.Indented);
                    File.WriteAllText(_propDefinitionsPath, fileText);
                }
                catch
                {
                    result = false;
                    ZALVIRIO.Log.Error("Failed to save custom properties");
                }
            }
            return result;
        }
    }
}
