/*
 * Loads and saves the add-in's document data as one JSON string, held in a single field of an
 * Extensible Storage entity on a DataStorage element. Reading never throws. A missing schema,
 * storage element, entity or blank JSON yields fresh empty data, and any exception yields empty
 * data flagged ReadFailed, which DocumentDataFormat.CanWrite later refuses to overwrite. Writing
 * stamps the current data version and add-in version, serializes the data, and replaces the entity
 * on the existing storage element or on a newly created one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using SOLRONIX.Application;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Persistence.Serialization;
using System.Linq;

namespace SOLRONIX.Persistence.Storage
{
    internal static class RevitDocumentStorage
    {
        /// <summary>
        /// Reads SOLRONIX's Extensible Storage data from a Revit document.
        /// </summary>
        internal static SOLRONIXDocumentData? ReadFromDocument(Document doc)
        {
            try
            {
                // When the schema is not registered, no entity can be read against it, so empty
                // data is returned instead.
                Schema? schema = Schema.Lookup(DocumentDataSchema.SchemaGuid);
                if (schema == null)
                {
                    return DocumentDataFormat.CreateEmptyData();
                }

                DataStorage? storage;
                using (PerformanceLog.MeasureDetail("Model storage: find DataStorage"))
                {
                    storage = FindStorage(doc, schema);
                }
                if (storage == null)
                {
                    return DocumentDataFormat.CreateEmptyData();
                }

                Entity entity;
                using (PerformanceLog.MeasureDetail("Model storage: read entity"))
                {
                    entity = storage.GetEntity(schema);
                }
                if (!entity.IsValid())
                {
                    return DocumentDataFormat.CreateEmptyData();
                }

                string? json;
                using (PerformanceLog.MeasureDetail("Model storage: read JSON field"))
                {
                    json = entity.Get<string>("Json");
                }
                if (string.IsNullOrWhiteSpace(json))
                {
                    return DocumentDataFormat.CreateEmptyData();
                }

                SOLRONIXDocumentData? data;
                using (PerformanceLog.MeasureDetail("Model storage: deserialize JSON"))
                {
                    // Deserialize can return null; EnsureInitialized below turns that into an
                    // empty, fully initialized object.
                    data = DocumentDataSerializer.Deserialize(json!);
                }

                using (PerformanceLog.MeasureDetail("Model storage: normalize data"))
                {
                    return DocumentDataFormat.EnsureInitialized(data);
                }
            }
            catch (System.Exception ex)
            {
                Logger.WriteException(
                    "Read SOLRONIX document data; stored mappings, spools and working view stay unchanged and cannot be edited until the data is readable",
                    ex);
                // The flag lets CanWrite block later writes that would replace the unread stored
                // data with this empty object.
                SOLRONIXDocumentData data = DocumentDataFormat.CreateEmptyData();
                data.ReadFailed = true;
                return data;
            }
        }

        internal static void WriteToDocument(Document doc, SOLRONIXDocumentData data)
        {
            // Fills null collections before serializing and overwrites both version fields, so the
            // stored JSON always carries this add-in's data version.
            data = DocumentDataFormat.EnsureInitialized(data);
            data.Version = DocumentDataFormat.CurrentDataVersion;
            data.AddinVersion = ProductInfo.Version ?? "unknown";

            Schema schema = DocumentDataSchema.GetOrCreateSchema();
            // Reuses the first storage element that already holds an entity of this schema. A new
            // DataStorage is created only when none exists, so repeated writes keep using one
            // element.
            DataStorage storage = FindStorage(doc, schema) ?? DataStorage.Create(doc);

            string serializedData = DocumentDataSerializer.Serialize(data);
            Entity entity = new Entity(schema);
            entity.Set("Json", serializedData);

            // SetEntity replaces any earlier entity of this schema on the element, so the whole
            // JSON is rewritten on every save.
            storage.SetEntity(entity);
            Logger.Write($"SOLRONIX document data stored ({serializedData.Length} characters).", LogLevel.Debug);
        }

        /// <summary>
        /// Scans every DataStorage element and returns the first whose entity for the schema is
        /// valid, or null when none has one.
        /// </summary>
        private static DataStorage? FindStorage(Document doc, Schema schema)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(storage =>
                {
                    var entity = storage.GetEntity(schema);
                    return entity.IsValid();
                });
        }
    }
}
