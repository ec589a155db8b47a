/*
 * Builds the fixed parameter grid shown for a spool and fills it from values stored in the
 * document for that piping system; also writes back the edited values of many spools in one call.
 * Load and Save share DocumentDataStore as storage, keyed per piping system. Save writes only
 * editable rows, so the separator rows are not persisted by it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;

namespace SOLRONIX.Features.Spools.Services
{
    internal static class SpoolParameterService
    {
        public static List<ParameterItem> Load(PipingSystem system)
        {
            // List order is display order; the two rows marked not editable act as section
            // separators, and every editable value starts empty.
            var parameterItems = new List<ParameterItem> {
                new() { Parameter = "PIPELINE-REFERENCE",   Value = "", IsEditable = true },
                new() { Parameter = "---- SPECS -----------------------", Value = "----------------------------------", IsEditable = false },
                new() { Parameter = "PIPING-SPEC",          Value = "", IsEditable = true },
                new() { Parameter = "TRACING-SPEC",         Value = "", IsEditable = true },
                new() { Parameter = "INSULATION-SPEC",      Value = "", IsEditable = true },
                new() { Parameter = "PAINTING-SPEC",        Value = "", IsEditable = true },
                new() { Parameter = "MISC-SPEC1",           Value = "", IsEditable = true },
                new() { Parameter = "---- MISC ------------------------", Value = "----------------------------------", IsEditable = false },
                new() { Parameter = "REVISION",             Value = "", IsEditable = true },
                new() { Parameter = "PROJECT-IDENTIFIER",   Value = "", IsEditable = true },
                new() { Parameter = "AREA",                 Value = "", IsEditable = true },
                new() { Parameter = "NOMINAL-RATING",       Value = "", IsEditable = true },
                new() { Parameter = "PIPELINE-TEMP",        Value = "", IsEditable = true },
                new() { Parameter = "DESIGN-PRESSURE",      Value = "", IsEditable = true },
                new() { Parameter = "OPERATING-PRESSURE",   Value = "", IsEditable = true },
                new() { Parameter = "DESIGN-TEMPERATURE",   Value = "", IsEditable = true },
                new() { Parameter = "OPERATING-TEMPERATURE",Value = "", IsEditable = true }
            };

            try {
                // A null system yields the template with empty values and no reference default.
                if (system == null)
                    return parameterItems;

                var savedValues = DocumentDataStore.GetSpoolMapping(system);
                // Stored values replace template values by exact parameter name; stored keys
                // without a matching row are ignored.
                foreach (var parameterItem in parameterItems) {
                    if (savedValues.TryGetValue(parameterItem.Parameter, out var value))
                        parameterItem.Value = value;
                }
                // PIPELINE-REFERENCE falls back to the system name when nothing non-empty was
                // stored, e.g. a system named L-101 without saved data shows L-101.
                var reference = parameterItems.FirstOrDefault(p => p.Parameter == "PIPELINE-REFERENCE");
                if (reference != null && string.IsNullOrEmpty(reference.Value))
                    reference.Value = system.Name;
            } catch (Exception ex) {
                // On failure the list is still returned, with whatever values were applied before
                // the exception.
                Logger.Write(ex);
            }
            return parameterItems;
        }

        /// <summary>
        /// Returns true only when the document store accepted the mappings; all mappings go to the
        /// document of the first spool that has a piping system.
        /// </summary>
        public static bool Save(List<SpoolElement> spoolElements)
        {
            if (spoolElements == null || spoolElements.Count == 0) {
                Logger.Write("Spool values not saved: no spools provided.", LogLevel.Warning);
                return false;
            }
            Logger.Write($"Saving spool values started. Spools={spoolElements.Count}.", LogLevel.Debug);

            try {
                var system = spoolElements
                    .Select(spool => spool.PipingSystem)
                    .FirstOrDefault(system => system != null);
                if (system == null)
                    return false;

                // Spools sharing a system UniqueId collapse to one mapping taken from the last of
                // them. Only editable rows are kept, and null values become empty strings. A spool
                // with two rows of the same name makes the inner ToDictionary throw, which the
                // catch turns into false.
                var mappingsBySystem = spoolElements
                    .Where(spool => spool.PipingSystem != null)
                    .GroupBy(spool => spool.PipingSystem.UniqueId)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Last().Parameters
                            .Where(parameter => parameter.IsEditable)
                            .ToDictionary(
                                parameter => parameter.Parameter,
                                parameter => parameter.Value ?? string.Empty));

                if (!DocumentDataStore.SetSpoolMappings(system.Document, mappingsBySystem)) {
                    Logger.Write("Could not store spool mappings.", LogLevel.Error);
                    return false;
                }
                Logger.Write($"Spool values saved. Spools={mappingsBySystem.Count}.", LogLevel.Info);
                return true;
            } catch (Exception ex) {
                Logger.WriteException("Save spool values", ex);
                return false;
            }
        }
    }
}
