/*
 * Keeps the SOLRONIX data read from each open document, so reads do not parse the stored JSON each
 * time. A miss reads through RevitDocumentStorage; the result is never null. Writers put the data
 * they just committed with SetCache, or drop the entry with Invalidate when it may be stale.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Serialization;
using SOLRONIX.Persistence.Storage;

namespace SOLRONIX.Persistence.Caching
{
    internal static class DocumentDataCache
    {
        private static readonly object Sync = new object();
        private static ConditionalWeakTable<Document, SOLRONIXDocumentData> _cache = new ConditionalWeakTable<Document, SOLRONIXDocumentData>();

        internal static SOLRONIXDocumentData GetData(Document doc)
        {
            lock (Sync)
            {
                if (_cache.TryGetValue(doc, out SOLRONIXDocumentData cached))
                {
                    return cached;
                }
            }

            SOLRONIXDocumentData data = RevitDocumentStorage.ReadFromDocument(doc) ?? DocumentDataFormat.CreateEmptyData();
            lock (Sync)
            {
                _cache.Remove(doc);
                _cache.Add(doc, data);
            }
            return data;
        }

        internal static void SetCache(Document doc, SOLRONIXDocumentData data)
        {
            if (doc == null)
            {
                return;
            }
            lock (Sync)
            {
                _cache.Remove(doc);
                if (data != null)
                {
                    _cache.Add(doc, data);
                }
            }
        }

        internal static void Invalidate(Document doc)
        {
            if (doc == null)
            {
                return;
            }
            lock (Sync)
            {
                _cache.Remove(doc);
            }
        }
    }
}
