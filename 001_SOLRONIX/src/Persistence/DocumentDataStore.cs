/*
 * Exposes the add-in data stored in the model: element mappings, spool mappings and the working
 * view reference. Reads go through a per-document cache. Every write goes through
 * DocumentDataUpdater, which clones the cached data, applies a change, writes the result into the
 * model and then refreshes or drops the cache.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence.Caching;
using SOLRONIX.Persistence.Mappings;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Serialization;
using SOLRONIX.Persistence.Storage;

namespace SOLRONIX.Persistence;

/// <summary>Public persistence API.</summary>
public static class DocumentDataStore
{
    public static void Invalidate(Document doc) => DocumentDataCache.Invalidate(doc);

    public static Dictionary<string, string> GetEffectiveElementMapping(Element element) =>
        ElementMappingStore.GetEffectiveElementMapping(element);

    /// <summary>
    /// Runs lazily as an iterator, so the cache is read only when enumeration starts; family, type
    /// and element scopes are yielded in that order.
    /// </summary>
    public static IEnumerable<IReadOnlyDictionary<string, string>> GetStoredElementMappings(Document doc)
    {
        ElementMappingData mappings = DocumentDataCache.GetData(doc).Mappings;
        foreach (Dictionary<string, Dictionary<string, string>> scope in 
            new[] { mappings.Families, mappings.Types, mappings.Elements })
        {
            foreach (IReadOnlyDictionary<string, string> values in scope.Values)
            {
                yield return values;
            }
        }
    }

    public static bool ApplyElementMapping(Element rootElement, MappingScope scope,
        IDictionary<string, string?> values)
        => ElementMappingStore.ApplyElementMapping(rootElement, scope, values);

    public static Dictionary<string, string> GetSpoolMapping(PipingSystem system) =>
        SpoolMappingStore.GetSpoolMapping(system);

    public static bool SetSpoolMappings(Document doc,
        IDictionary<string, Dictionary<string, string>> spoolMappings) =>
        SpoolMappingStore.SetSpoolMappings(doc, spoolMappings);

    public static string GetWorkingViewUniqueId(Document doc) =>
        DocumentDataCache.GetData(doc).WorkingViewUniqueId;

    public static bool SetWorkingView(Document doc, View view)
    {
        // A view from another open document is refused, since its unique id would point to nothing
        // in this one.
        if (doc == null || view == null || !view.Document.Equals(doc))
            return false;

        Logger.Write("Saving working view reference in the model.");
        return DocumentDataUpdater.Update(doc, data => data.WorkingViewUniqueId = view.UniqueId,
            "SOLRONIX - Store Working View");
    }

    public static bool ResetModelData(Document doc)
    {
        if (doc == null)
            return false;

        Logger.Write("Resetting stored SOLRONIX model data while preserving the working view reference.");
        // The replaceUnreadable flag makes the reset succeed even when stored data could not be
        // read; it then starts from empty data, so no working view survives in that case.
        return DocumentDataUpdater.Update(doc, data =>
        {
            data.Mappings = new ElementMappingData();
            data.Spools.Clear();
        }, "SOLRONIX - Reset Model Data", true);
    }
}

/// <summary>
/// Applies one change to the stored document data inside a transaction, opening its own only when
/// the caller has none. Returns false when the stored data may not be written, when commit fails or
/// on any exception; otherwise returns true, including when the change leaves the content equal.
/// </summary>
internal static class DocumentDataUpdater
{
    internal static bool Update(Document doc, Action<SOLRONIXDocumentData> updateAction,
        string transactionName, bool replaceUnreadable = false)
    {
        // A document that is not modifiable has no open transaction, so this method must start and
        // commit one itself.
        bool ownsTransaction = !doc.IsModifiable;
        Transaction? transaction = null;

        try
        {
            SOLRONIXDocumentData current = DocumentDataCache.GetData(doc);
            bool replaceUnreadableData = current.ReadFailed && replaceUnreadable;
            if (replaceUnreadableData)
            {
                Logger.Write("Unreadable SOLRONIX document data is replaced by the confirmed reset.",
                    LogLevel.Warning);
                current = DocumentDataFormat.CreateEmptyData();
            }
            else if (!DocumentDataFormat.CanWrite(current))
            {
                return false;
            }

            // The change is applied to a clone, so the cached object stays as it was if writing
            // fails.
            SOLRONIXDocumentData data = DocumentDataSerializer.CloneData(current);
            updateAction(data);
            // Unchanged content skips the write and the transaction, but a confirmed replacement
            // of unreadable data is always written.
            if (!replaceUnreadableData && DocumentDataFormat.DataContentEqual(current, data))
            {
                Logger.Write($"No SOLRONIX document data changes for '{transactionName}'.", LogLevel.Debug);
                return true;
            }

            if (ownsTransaction)
            {
                transaction = new Transaction(doc, transactionName);
                transaction.Start();
            }

            RevitDocumentStorage.WriteToDocument(doc, data);

            if (ownsTransaction)
            {
                TransactionStatus status = transaction!.Commit();
                if (status != TransactionStatus.Committed)
                {
                    DocumentDataCache.Invalidate(doc);
                    Logger.Write(
                        $"Transaction '{transactionName}' did not commit.",
                        LogLevel.Error);
                    return false;
                }

                DocumentDataCache.SetCache(doc, data);
            }
            else
            {
                // Within the caller's transaction the write can still be rolled back, so the cache
                // is dropped instead of being filled with the new data.
                DocumentDataCache.Invalidate(doc);
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            DocumentDataCache.Invalidate(doc);
            // Only a transaction this method started is rolled back; a caller's transaction is
            // left to the caller.
            if (ownsTransaction && transaction?.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();
            return false;
        }
        finally
        {
            transaction?.Dispose();
        }
    }
}
