/*
 * Keeps each freeze as JSON in Revit extensible storage, with one DataStorage element per freeze.
 * The element's entity holds the JSON split into a string array. Load reads and checks every
 * stored freeze. Save writes a new freeze or overwrites an existing one, and Delete removes one;
 * both need an open transaction. Overwriting and deleting go through GetStorage, which rereads the
 * stored payload first, so a freeze must carry the StorageElementId that Load or Save gave it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DocumentEditHistory
{
    internal static class DocumentEditHistoryFreezeStorage
    {
        private static readonly Guid SchemaGuid = new Guid("B939B625-FA67-4F92-B1EA-AB8F1F763E4C");
        /// <summary>
        /// Returns an empty list when the schema cannot be found, since no freeze can be read
        /// without it. One malformed or duplicated freeze throws rather than being skipped, so the
        /// caller gets all freezes or none.
        /// </summary>
        internal static List<DocumentEditHistoryFreeze> Load(Document document)
        {
            var schema = Schema.Lookup(SchemaGuid);
            var freezes = new List<DocumentEditHistoryFreeze>();
            if (schema == null) return freezes;
            foreach (DataStorage storage in new FilteredElementCollector(document).OfClass(typeof(DataStorage)))
            {
                var entity = storage.GetEntity(schema);
                if (!entity.IsValid()) continue;
                // Joins the chunks back together in order before parsing, which undoes the split
                // done in Save.
                var freeze = JsonConvert.DeserializeObject<DocumentEditHistoryFreeze>(string.Concat(entity.Get<IList<string>>("Payload")));
                Guid freezeId;
                // Requires format version 1, an Id that parses as a Guid, a set creation time, a
                // non-blank name and non-null roots. It also requires a non-empty element list in
                // which every snapshot has a UniqueId and no UniqueId repeats under ordinal
                // comparison.
                if (freeze?.FormatVersion != 1 || !Guid.TryParse(freeze.Id, out freezeId) || freeze.CreatedUtc == default || string.IsNullOrWhiteSpace(freeze.Name) ||
                    freeze.RootUniqueIds == null || freeze.Elements == null || freeze.Elements.Count == 0 ||
                    freeze.Elements.Any(x => x?.Snapshot == null || string.IsNullOrWhiteSpace(x.Snapshot.UniqueId)) ||
                    freeze.Elements.GroupBy(x => x.Snapshot.UniqueId, StringComparer.Ordinal).Any(x => x.Count() > 1))
                {
                    throw new InvalidDataException("The model contains an invalid or unsupported document history freeze.");
                }
                // Records which element holds the freeze so Save and Delete can find it again.
                freeze.StorageElementId = storage.Id.ToLongValue();
                freezes.Add(freeze);
            }
            if (freezes.GroupBy(x => x.Id, StringComparer.Ordinal).Any(x => x.Count() > 1))
                throw new InvalidDataException("The model contains duplicate document history freeze identities.");
            // Lists newest first, and freezes with the same creation time are ordered by name,
            // ignoring case.
            return freezes.OrderByDescending(x => x.CreatedUtc).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        internal static void Save(Document document, DocumentEditHistoryFreeze freeze)
        {
            if (!document.IsModifiable) throw new InvalidOperationException("Saving a document history freeze requires an active transaction.");
            var schema = Schema.Lookup(SchemaGuid);
            // Creates the schema on the first save, with reading and writing limited to the
            // add-in's vendor id.
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("TelretiaDocumentEditHistoryFreezeV1");
                builder.SetReadAccessLevel(AccessLevel.Vendor);
                builder.SetWriteAccessLevel(AccessLevel.Vendor);
                builder.SetVendorId(Globals.AddinVendorId);
                builder.AddArrayField("Payload", typeof(string));
                schema = builder.Finish();
            }

            // A StorageElementId of 0 marks a freeze that was never saved, so it gets a new
            // element; any other value overwrites the existing element after its identity is
            // checked.
            var storage = freeze.StorageElementId == 0L ? DataStorage.Create(document) : GetStorage(document, freeze);
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var json = JsonConvert.SerializeObject(freeze, Formatting.None, settings);
            var payload = new List<string>();
            // Splits the JSON into chunks of at most 1,000,000 characters. For example, 2,500,000
            // characters give chunks of 1,000,000, 1,000,000 and 500,000.
            for (int index = 0; index < json.Length;)
            {
                int length = Math.Min(1000000, json.Length - index);
                // When a chunk would end on a high surrogate, it is cut one character shorter so
                // the surrogate pair stays in one chunk. The last chunk never needs this.
                if (index + length < json.Length && char.IsHighSurrogate(json[index + length - 1])) length--;
                payload.Add(json.Substring(index, length));
                index += length;
            }
            var entity = new Entity(schema);
            entity.Set<IList<string>>("Payload", payload);
            storage.SetEntity(entity);
            freeze.StorageElementId = storage.Id.ToLongValue();
        }

        internal static void Delete(Document document, DocumentEditHistoryFreeze freeze)
        {
            if (!document.IsModifiable) throw new InvalidOperationException("Deleting a document history freeze requires an active transaction.");
            document.Delete(GetStorage(document, freeze).Id);
        }

        private static DataStorage GetStorage(Document document, DocumentEditHistoryFreeze freeze)
        {
            // Rereads the stored payload and compares its Id with the freeze's Id, so a stale
            // freeze cannot overwrite or delete another freeze's element. A missing element or
            // entity also throws.
            var storage = document.GetElement(freeze.StorageElementId.ToElementIdValue()) as DataStorage;
            var schema = Schema.Lookup(SchemaGuid);
            var entity = storage?.GetEntity(schema);
            var payload = entity?.IsValid() == true ? JsonConvert.DeserializeObject<DocumentEditHistoryFreeze>(string.Concat(entity.Get<IList<string>>("Payload"))) : null;
            if (entity == null || !entity.IsValid() || payload?.Id != freeze.Id)
                throw new InvalidOperationException("The document history freeze has changed or no longer exists.");
            return storage;
        }
    }
}
