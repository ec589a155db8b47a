/*
 * Defines the current data version and the rules around it: filling in a data object so none of
 * its collections is null, deciding whether stored data may be written back, building empty data,
 * and comparing two data objects by content. Every other method here calls EnsureInitialized
 * first, so all of them accept objects with null collections. Inner mappings are compared through
 * MappingValues.MappingsEqual.
 */
using SOLRONIX.Application;
using System.Collections.Generic;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence.Mappings;
using SOLRONIX.Persistence.Models;

namespace SOLRONIX.Persistence.Serialization
{
    internal static class DocumentDataFormat
    {
        /// <summary>
        /// Highest data version this code writes and still accepts for writing; CanWrite compares
        /// the stored Version against it.
        /// </summary>
        internal const int CurrentDataVersion = 1;

        /// <summary>
        /// Ensures all nested dictionaries and collections are non-null so callers can add
        /// entries without worrying about null checks.
        /// </summary>
        internal static SOLRONIXDocumentData EnsureInitialized(SOLRONIXDocumentData? data)
        {
            // Fills only the members that are null and returns the same instance, so the caller's
            // object is changed in place; a null argument gets a new object.
            data = data ?? new SOLRONIXDocumentData();

            data.Mappings = data.Mappings ?? new ElementMappingData();
            data.Mappings.Families = data.Mappings.Families ?? new Dictionary<string, Dictionary<string, string>>();
            data.Mappings.Types = data.Mappings.Types ?? new Dictionary<string, Dictionary<string, string>>();
            data.Mappings.Elements = data.Mappings.Elements ?? new Dictionary<string, Dictionary<string, string>>();
            data.Spools = data.Spools ?? new Dictionary<string, Dictionary<string, string>>();

            return data;
        }

        /// <summary>
        /// Refuses when the read failed or when the stored data has a newer format. With
        /// CurrentDataVersion 1, a stored version of 0 or 1 passes, while version 2 logs an error
        /// naming both add-in versions and returns false.
        /// </summary>
        internal static bool CanWrite(SOLRONIXDocumentData data)
        {
            data = EnsureInitialized(data);
            if (data.ReadFailed)
            {
                Logger.Write(
                    "SOLRONIX document data was not modified because the stored data could not be read.",
                    LogLevel.Error);
                return false;
            }

            if (data.Version <= CurrentDataVersion)
            {
                return true;
            }

            string writerVersion = string.IsNullOrWhiteSpace(data.AddinVersion)
                ? "unknown"
                : data.AddinVersion!;
            string currentVersion = ProductInfo.Version ?? "unknown";
            Logger.Write(
                $"SOLRONIX document data version {data.Version} was written by SOLRONIX {writerVersion}. " +
                $"This SOLRONIX version {currentVersion} supports document data up to version {CurrentDataVersion}. " +
                "The document data will not be modified.",
                LogLevel.Error);
            return false;
        }

        internal static SOLRONIXDocumentData CreateEmptyData()
        {
            return EnsureInitialized(new SOLRONIXDocumentData
            {
                Version = CurrentDataVersion,
                AddinVersion = ProductInfo.Version ?? "unknown"
            });
        }

        /// <summary>
        /// Compares content only: the working view id with ordinal comparison, plus the four
        /// mapping collections. Version, AddinVersion and ReadFailed are ignored, so the same
        /// mappings written by different add-in versions count as equal.
        /// </summary>
        internal static bool DataContentEqual(SOLRONIXDocumentData first, SOLRONIXDocumentData second)
        {
            first = EnsureInitialized(first);
            second = EnsureInitialized(second);

            return string.Equals(
                       first.WorkingViewUniqueId,
                       second.WorkingViewUniqueId,
                       System.StringComparison.Ordinal) &&
                   MappingCollectionsEqual(first.Mappings.Families, second.Mappings.Families) &&
                   MappingCollectionsEqual(first.Mappings.Types, second.Mappings.Types) &&
                   MappingCollectionsEqual(first.Mappings.Elements, second.Mappings.Elements) &&
                   MappingCollectionsEqual(first.Spools, second.Spools);
        }

        /// <summary>
        /// Key order does not matter: the counts must match, and every key of first must exist in
        /// second with an equal inner mapping. For example, {a:{x=1}} equals {a:{x=1}}, while
        /// {a:{x=1}} against {b:{x=1}} fails on the missing key a.
        /// </summary>
        private static bool MappingCollectionsEqual(
            IDictionary<string, Dictionary<string, string>> first,
            IDictionary<string, Dictionary<string, string>> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }
            if (first == null || second == null || first.Count != second.Count)
            {
                return false;
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> pair in first)
            {
                if (!second.TryGetValue(pair.Key, out Dictionary<string, string>? otherMapping) ||
                    !MappingValues.MappingsEqual(pair.Value, otherMapping))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
