/*
 * Reads and writes the values kept per piping system in the data's Spools collection, keyed by the
 * system's UniqueId. Reading returns a copy or an empty mapping. Writing merges only the given
 * systems into the stored data inside a DocumentDataUpdater.Update callback, storing each system's
 * values in reduced form and deleting systems left with nothing.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence.Caching;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Revit;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Persistence.Mappings
{
    internal static class SpoolMappingStore
    {
        /// <summary>
        /// A null system, a system without a document, and a system with no stored entry all give
        /// an empty mapping.
        /// </summary>
        internal static Dictionary<string, string> GetSpoolMapping(PipingSystem? system)
        {
            if (system == null || system.Document == null)
            {
                return new Dictionary<string, string>();
            }

            SOLRONIXDocumentData data = DocumentDataCache.GetData(system.Document);
            if (!data.Spools.TryGetValue(system.UniqueId, out Dictionary<string, string>? values))
            {
                return new Dictionary<string, string>();
            }

            return MappingValues.CloneMapping(values);
        }

        internal static bool SetSpoolMappings(
            Document doc,
            IDictionary<string, Dictionary<string, string>> spoolMappings)
        {
            // Returns false without touching the document when either argument is null; systems
            // that are not in spoolMappings keep their stored values.
            if (doc == null || spoolMappings == null)
            {
                return false;
            }

            Logger.Write($"Updating {spoolMappings.Count} spool mapping entries.");

            return DocumentDataUpdater.Update(doc, data =>
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> spool in spoolMappings)
                {
                    if (string.IsNullOrWhiteSpace(spool.Key))
                    {
                        continue;
                    }

                    // Cloning has already turned null values into empty strings, so the removal
                    // below catches both cases.
                    Dictionary<string, string> values =
                        MappingValues.CloneMapping(spool.Value);

                    // Remove keys with no value on this spool; only actually-stored
                    // entries (ones with a non-empty value) are kept.
                    foreach (string emptyKey in values
                        .Where(entry => string.IsNullOrEmpty(entry.Value))
                        .Select(entry => entry.Key)
                        .ToList())
                    {
                        values.Remove(emptyKey);
                    }

                    // The pipeline reference defaults to the piping system's name;
                    // only store it as an override when it actually differs.
                    if (values.TryGetValue(
                            "PIPELINE-REFERENCE",
                            out string? pipelineReference))
                    {
                        PipingSystem? pipingSystem =
                            DocumentElementReferences.GetElementByUniqueId(doc, spool.Key) as PipingSystem;
                        // When the key does not resolve to a piping system, the reference is kept
                        // as given. For a system named P-01, the input {PIPELINE-REFERENCE=P-01, X
                        // empty} loses both X and the reference, and the now empty result deletes
                        // the system's entry.
                        if (pipingSystem != null &&
                            string.Equals(pipelineReference, pipingSystem.Name, System.StringComparison.Ordinal))
                        {
                            values.Remove("PIPELINE-REFERENCE");
                        }
                    }

                    if (values.Count == 0)
                    {
                        data.Spools.Remove(spool.Key);
                    }
                    else
                    {
                        data.Spools[spool.Key] = values;
                    }
                }

                // Also drops spool entries whose system has been deleted, including entries just
                // written under a key that resolves to nothing.
                DocumentElementReferences.RemoveMissingReferences(doc, data);
            }, "SOLRONIX - Update Spool Values", false);
        }
    }
}
