/*
 * Converts an element's saved mapping between a flat key-value dictionary and the editor view
 * model. ReadInto works on a copy and lets EndConnectionMapping take its keys first. It then
 * resolves COMPONENTTYPE against ComponentCatalog and pulls out the fixed keys one at a time,
 * removing each, so the remaining keys can be matched by name to the model's supplementary
 * attributes. Write does the reverse, and AreEqual compares two such dictionaries so callers can
 * tell whether a mapping changed. For PIPE, no SKEY and no end connections are written, and end
 * connections read back as an empty list.
 */
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class ElementMappingMapper
    {
        public static void ReadInto(Dictionary<string, string> dictionary, ElementEditorViewModel model)
        {
            if (dictionary == null || model == null)
            {
                return;
            }

            // Copied because keys are removed as they are read, which leaves the caller's
            // dictionary untouched.
            dictionary = new Dictionary<string, string>(dictionary);

            // Runs before the component type check, so end-connection keys are taken even when no
            // type is stored or the type is not found.
            var endConnections = EndConnectionMapping.ReadAndRemove(dictionary);

            if (dictionary.ContainsKey("COMPONENTTYPE"))
            {
                // Uses an exact, case-sensitive name match. If no COMPONENTTYPE key is stored at
                // all, nothing on the model changes.
                model.ComponentType = ComponentCatalog.ComponentTypes.FirstOrDefault(type => type.Name == dictionary["COMPONENTTYPE"]);

                if (model.ComponentType == null)
                {
                    Logger.Write("Stored component type not found in catalog.", LogLevel.Error);
                    // Returns before SKEY or any attributes are read, leaving ComponentType null
                    // on the model.
                    return;
                }

                dictionary.Remove("COMPONENTTYPE");

                // Read SKEY out of the dictionary
                if (dictionary.ContainsKey("SKEY"))
                {
                    var skeyString = dictionary["SKEY"];
                    // An SKEY the catalog can't resolve for this type is kept as a custom SKey
                    // rather than dropped. PlaceholderEndType comes from the same Resolve call.
                    model.SKey = SKeyCatalog.Resolve(model.ComponentType, skeyString, out PlaceholderEndType placeholderEndType) ?? SKey.CreateCustom(skeyString);
                    model.PlaceholderEndType = placeholderEndType;

                    dictionary.Remove("SKEY");
                }

                // Read DESCRIPTION out of the dictionary
                if (dictionary.ContainsKey("ITEM-DESCRIPTION"))
                {
                    model.LongDescription = dictionary["ITEM-DESCRIPTION"];

                    if (model.LongDescription == null)
                    {
                        Logger.Write("Stored component description is invalid.", LogLevel.Error);
                    }

                    dictionary.Remove("ITEM-DESCRIPTION");
                }

                // Read END CONNECTION REFERENCE out of the dictionary
                if (dictionary.ContainsKey("CONNECTION-REFERENCE"))
                {
                    model.ConnectionReference = dictionary["CONNECTION-REFERENCE"];

                    if (model.ConnectionReference == null)
                    {
                        Logger.Write("Stored end connection reference is invalid.", LogLevel.Error);
                    }

                    dictionary.Remove("CONNECTION-REFERENCE");
                }

                // Read connection component out of the dictionary
                if (dictionary.ContainsKey("VERBINDUNGSELEMENT"))
                {
                    var connectionString = dictionary["VERBINDUNGSELEMENT"];
                    dictionary.Remove("VERBINDUNGSELEMENT");

                    model.Connection = ConnectionComponentSerializer.Deserialize(connectionString);
                }

                // PIPE gets an empty list, which matches Write, since Write never saves end
                // connections for PIPE.
                model.EndConnections = model.ComponentType?.Name == "PIPE" ? new List<EndConnectionProfile>() : endConnections;

                // Reached when only fixed keys were stored; the supplementary attributes then keep
                // their current inputs.
                if (dictionary.Keys.Count == 0)
                {
                    Logger.Write("No parameters found", LogLevel.Error);
                    return;
                }

                // Read remaining supplementary attributes.
                // PCF mappings may omit certain supplementary attributes (e.g., readonly/calculated),
                // so validate against the catalog and tolerate missing entries instead of failing the entire read.
                var missingAttributeCount = 0;

                // Attributes come from the model, so stored keys with no matching attribute are
                // ignored, and attributes without a key keep their current input.
                foreach (var supAttr in model.SupplementaryAttributes)
                {
                    if (!dictionary.TryGetValue(supAttr.Name, out var input))
                    {
                        missingAttributeCount++;
                        continue;
                    }

                    supAttr.Validator.Input = input;
                }

                if (missingAttributeCount > 0)
                {
                    Logger.Write($"Stored mapping is missing {missingAttributeCount} optional attributes.", LogLevel.Debug);
                }
            }
        }

        /// <summary>
        /// Each fixed key is added only when its value is non-empty. Dictionary.Add throws on a
        /// duplicate key, so attribute names must differ from the fixed keys and from each other.
        /// </summary>
        public static Dictionary<string, string> Write(ElementEditorViewModel model)
        {
            var dict = new Dictionary<string, string>();

            // Export component type
            if (!String.IsNullOrEmpty(model.ComponentTypeString))
            {
                dict.Add("COMPONENTTYPE", model.ComponentType.Name);
            }

            if (!String.IsNullOrEmpty(model.SKeyString))
            {
                if (model.ComponentType?.Name != "PIPE")
                {
                    dict.Add("SKEY", model.SKeyString);
                }
            }

            if (!String.IsNullOrEmpty(model.LongDescription))
            {
                dict.Add("ITEM-DESCRIPTION", model.LongDescription);
            }

            if (!String.IsNullOrEmpty(model.ConnectionReference))
            {
                dict.Add("CONNECTION-REFERENCE", model.ConnectionReference);
            }

            if (model.SupplementaryAttributes != null)
            {
                foreach (var a in model.SupplementaryAttributes)
                {
                    if (a?.Name != null)
                    {
                        // A null input skips the attribute, but an empty string is still written.
                        if (a.Validator?.Input != null)
                            dict.Add(a.Name, a.Validator.Input);
                    }
                }
            }

            if (model.Connection != null)
            {
                dict.Add("VERBINDUNGSELEMENT", ConnectionComponentSerializer.Serialize(model.Connection));
            }

            if (model.ComponentType?.Name != "PIPE")
            {
                EndConnectionMapping.Write(dict, model.EndConnections);
            }

            return dict;
        }

        /// <summary>
        /// Two mappings are equal when they have the same count and every key in first is present
        /// in second with the same value, compared ordinally. Key lookup follows second's comparer.
        /// Null on either side gives false, even when both are null.
        /// </summary>
        public static bool AreEqual(IDictionary<string, string> first, IDictionary<string, string> second)
        {
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            return first.All(item => second.TryGetValue(item.Key, out var secondValue) && string.Equals(item.Value, secondValue, StringComparison.Ordinal));
        }
    }
}
