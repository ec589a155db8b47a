/*
 * Persists Dynamo graph records in the Revit document as extensible-storage entities, one entity
 * per DataStorage element, under a fixed schema whose string fields mirror DynamoVaultGraphRecord.
 * Save builds an entity from a record and attaches it to an existing or new DataStorage,
 * compressing the graph JSON to a prefixed gzip Base64 string on the way. Reads go the other way
 * through ReadRecord, which decompresses. The find and list methods scan every DataStorage in the
 * document and keep only those that carry this schema. Save, Delete and UpdateInputSummary change
 * the document, so they must run inside a transaction the caller has opened.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace telretia.Modules.DynamoVault;

/// <summary>
/// Holds no instance state; every call works from the document passed in and the schema found by
/// its GUID.
/// </summary>
internal sealed class DynamoVaultStorageService
{
    /// <summary>
    /// Lookup and SchemaBuilder both use this GUID, so changing it makes entities stored earlier
    /// invisible to this class.
    /// </summary>
    private static readonly Guid SchemaGuid = new("A8F8E6C3-9B0F-47C6-8D8A-5E10E55F6B42");
    private const string SchemaName = "TelretiaDynamoVaultGraphV2";
    /// <summary>
    /// Marks compressed DynJson values; DecompressDynJson treats a stored value without it as raw
    /// JSON.
    /// </summary>
    private const string DynJsonGZipPrefix = "gzip-base64:";

    /// <summary>
    /// These names must match the fields registered in GetOrCreateSchema, because Set and Get find
    /// fields by name; Get returns empty for a name the schema lacks.
    /// </summary>
    private const string FieldSchemaVersion = "SchemaVersion";
    private const string FieldRecordId = "RecordId";
    private const string FieldGraphId = "GraphId";
    private const string FieldName = "Name";
    private const string FieldDescription = "Description";
    private const string FieldSourceFileName = "SourceFileName";
    private const string FieldDynJson = "DynJson";
    private const string FieldContentHash = "ContentHash";
    private const string FieldDynamoVersion = "DynamoVersion";
    private const string FieldImportedBy = "ImportedBy";
    private const string FieldImportedUtc = "ImportedUtc";
    private const string FieldNodeSummaryJson = "NodeSummaryJson";
    private const string FieldInputSummaryJson = "InputSummaryJson";
    private const string FieldContainsPython = "ContainsPython";

    /// <summary>
    /// Returns the first stored graph whose hash matches, ignoring case, or null for a blank hash
    /// or no match; if several match, the winner is whichever storage the collector yields first.
    /// </summary>
    public DynamoVaultExistingGraph? FindByContentHash(Document document, string contentHash)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (string.IsNullOrWhiteSpace(contentHash))
        {
            return null;
        }

        return GetExistingGraphs(document)
            .FirstOrDefault(x => string.Equals(
                x.ContentHash,
                contentHash,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same lookup as FindByContentHash, keyed on Name and ignoring case, so "Wall Tool" and "wall
    /// tool" count as the same graph.
    /// </summary>
    public DynamoVaultExistingGraph? FindByName(Document document, string name)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return GetExistingGraphs(document)
            .FirstOrDefault(x => string.Equals(
                x.Name,
                name,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the record as a fresh entity on the storage chosen by GetOrCreateStorage and returns
    /// that element's id. The id differs from existingStorageId when that id did not resolve to a
    /// DataStorage, so callers should keep the returned id.
    /// </summary>
    public ElementId Save(
        Document document,
        DynamoVaultGraphRecord record,
        ElementId? existingStorageId = null)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (record is null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        var schema = GetOrCreateSchema();
        var storage = GetOrCreateStorage(document, existingStorageId);
        var entity = CreateEntity(schema, record);

        // SetEntity replaces any entity of this schema already on the element, so every field is
        // overwritten from the record, not merged.
        storage.SetEntity(entity);

        Logger.Write(
            $"Dynamo graph storage update staged. "
            + $"RecordId: {record.RecordId}; GraphId: {record.GraphId}; "
            + $"ElementId: {storage.Id.ToLongValue()}");

        return storage.Id;
    }

    /// <summary>
    /// Reuses the element only if the id resolves to a DataStorage; a missing element or one of
    /// another class logs a warning and falls through to creating a new storage.
    /// </summary>
    private static DataStorage GetOrCreateStorage(
        Document document,
        ElementId? existingStorageId)
    {
        if (existingStorageId != null)
        {
            if (document.GetElement(existingStorageId) is DataStorage existingStorage)
            {
                Logger.Write(
                    $"Updating existing Dynamo graph storage. "
                    + $"ElementId: {existingStorageId.ToLongValue()}");

                return existingStorage;
            }

            Logger.Write(
                $"Existing Dynamo graph storage was not found. "
                + $"ElementId: {existingStorageId.ToLongValue()}",
                LogLevel.Warning);
        }

        Logger.Write("Creating new Dynamo graph storage.");

        return DataStorage.Create(document);
    }

    /// <summary>
    /// Calls GetOrCreateSchema, so even a read can register the schema in the session; storages
    /// without an entity of it yield null from ReadExistingGraph and are dropped.
    /// </summary>
    private IReadOnlyList<DynamoVaultExistingGraph> GetExistingGraphs(Document document)
    {
        var schema = GetOrCreateSchema();

        return new FilteredElementCollector(document)
            .OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .Select(storage => ReadExistingGraph(storage, schema))
            .Where(x => x != null)
            .Select(x => x!)
            .ToList();
    }

    /// <summary>
    /// Copies every record field except DynJson and adds the storage id, so listings carry metadata
    /// only and callers use Load for the graph content.
    /// </summary>
    private static DynamoVaultExistingGraph? ReadExistingGraph(
        DataStorage storage,
        Schema schema)
    {
        var record = ReadRecord(storage, schema);

        if (record is null)
        {
            return null;
        }

        return new DynamoVaultExistingGraph
        {
            StorageId = storage.Id,
            RecordId = record.RecordId,
            GraphId = record.GraphId,
            Name = record.Name,
            Description = record.Description,
            SourceFileName = record.SourceFileName,
            ContentHash = record.ContentHash,
            DynamoVersion = record.DynamoVersion,
            ImportedBy = record.ImportedBy,
            ImportedUtc = record.ImportedUtc,
            NodeSummaryJson = record.NodeSummaryJson,
            InputSummaryJson = record.InputSummaryJson,
            ContainsPython = record.ContainsPython
        };
    }

    private static DynamoVaultGraphRecord? ReadRecord(
        DataStorage storage,
        Schema schema)
    {
        var entity = storage.GetEntity(schema);

        // IsValid is false when the storage has no entity of this schema, which is how unrelated
        // DataStorage elements are skipped.
        if (!entity.IsValid())
        {
            return null;
        }

        // ContainsPython is true only for a stored "true" in any casing; empty or other text reads
        // as false.
        return new DynamoVaultGraphRecord
        {
            RecordId = Get(entity, schema, FieldRecordId),
            GraphId = Get(entity, schema, FieldGraphId),
            Name = Get(entity, schema, FieldName),
            Description = Get(entity, schema, FieldDescription),
            SourceFileName = Get(entity, schema, FieldSourceFileName),
            DynJson = DecompressDynJson(Get(entity, schema, FieldDynJson)),
            ContentHash = Get(entity, schema, FieldContentHash),
            DynamoVersion = Get(entity, schema, FieldDynamoVersion),
            ImportedBy = Get(entity, schema, FieldImportedBy),
            ImportedUtc = Get(entity, schema, FieldImportedUtc),
            NodeSummaryJson = Get(entity, schema, FieldNodeSummaryJson),
            InputSummaryJson = Get(entity, schema, FieldInputSummaryJson),
            ContainsPython = string.Equals(
                Get(entity, schema, FieldContainsPython),
                "true",
                StringComparison.OrdinalIgnoreCase)
        };
    }

    private static Entity CreateEntity(
        Schema schema,
        DynamoVaultGraphRecord record)
    {
        var entity = new Entity(schema);

        // Always writes "1" whatever the record holds; nothing in this class reads it back.
        Set(entity, schema, FieldSchemaVersion, "1");
        Set(entity, schema, FieldRecordId, record.RecordId);
        Set(entity, schema, FieldGraphId, record.GraphId);
        Set(entity, schema, FieldName, record.Name);
        Set(entity, schema, FieldDescription, record.Description);
        Set(entity, schema, FieldSourceFileName, record.SourceFileName);
        Set(entity, schema, FieldDynJson, CompressDynJson(record.DynJson));
        Set(entity, schema, FieldContentHash, record.ContentHash);
        Set(entity, schema, FieldDynamoVersion, record.DynamoVersion);
        Set(entity, schema, FieldImportedBy, record.ImportedBy);
        Set(entity, schema, FieldImportedUtc, record.ImportedUtc);
        Set(entity, schema, FieldNodeSummaryJson, record.NodeSummaryJson);
        Set(entity, schema, FieldInputSummaryJson, record.InputSummaryJson);
        // Stored as text because every schema field is a string; ReadRecord parses it back
        // ignoring case.
        Set(
            entity,
            schema,
            FieldContainsPython,
            record.ContainsPython ? "true" : "false");

        return entity;
    }

    /// <summary>
    /// For "{}", the two UTF-8 bytes are gzip-compressed, Base64-encoded and prefixed with
    /// "gzip-base64:". Null or empty input is stored as an empty string, which reads back as empty.
    /// </summary>
    private static string CompressDynJson(string dynJson)
    {
        if (string.IsNullOrEmpty(dynJson))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(dynJson);

        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed. Disposing it
        // at the end of this block writes the final compressed data, so ToArray must come after
        // the block.
        using (var gzip = new GZipStream(
            output,
            CompressionLevel.Optimal,
            leaveOpen: true))
        {
            gzip.Write(bytes, 0, bytes.Length);
        }

        return DynJsonGZipPrefix + Convert.ToBase64String(output.ToArray());
    }

    /// <summary>
    /// Inverse of CompressDynJson; null or empty input gives an empty string.
    /// </summary>
    private static string DecompressDynJson(string storedValue)
    {
        if (string.IsNullOrEmpty(storedValue))
        {
            return string.Empty;
        }

        // Backward compatibility:
        // values stored without the prefix are returned as raw Dynamo JSON.
        if (!storedValue.StartsWith(DynJsonGZipPrefix, StringComparison.Ordinal))
        {
            return storedValue;
        }

        var payload = storedValue.Substring(DynJsonGZipPrefix.Length);
        // A prefixed value that is not valid Base64 throws FormatException here, and bad gzip data
        // fails while reading. Neither is caught, so one such record makes the whole scan in
        // GetExistingGraphs throw.
        var compressedBytes = Convert.FromBase64String(payload);

        using var input = new MemoryStream(compressedBytes);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);

        return TextFileHelper.ReadTextStrictly(gzip);
    }

    /// <summary>
    /// Schema.Lookup returns a schema already known to the session; otherwise the builder registers
    /// one with the same GUID and fields. Read and write access are set to vendor level, so only an
    /// add-in with this vendor id can open these entities.
    /// </summary>
    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaGuid);

        if (existing != null)
        {
            return existing;
        }

        var builder = new SchemaBuilder(SchemaGuid);

        builder.SetSchemaName(SchemaName);
        builder.SetReadAccessLevel(AccessLevel.Vendor);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.SetVendorId(Globals.AddinVendorId);

        builder.AddSimpleField(FieldSchemaVersion, typeof(string));
        builder.AddSimpleField(FieldRecordId, typeof(string));
        builder.AddSimpleField(FieldGraphId, typeof(string));
        builder.AddSimpleField(FieldName, typeof(string));
        builder.AddSimpleField(FieldDescription, typeof(string));
        builder.AddSimpleField(FieldSourceFileName, typeof(string));
        builder.AddSimpleField(FieldDynJson, typeof(string));
        builder.AddSimpleField(FieldContentHash, typeof(string));
        builder.AddSimpleField(FieldDynamoVersion, typeof(string));
        builder.AddSimpleField(FieldImportedBy, typeof(string));
        builder.AddSimpleField(FieldImportedUtc, typeof(string));
        builder.AddSimpleField(FieldNodeSummaryJson, typeof(string));
        builder.AddSimpleField(FieldInputSummaryJson, typeof(string));
        builder.AddSimpleField(FieldContainsPython, typeof(string));

        var schema = builder.Finish();

        Logger.Write($"DynamoVault schema created. SchemaGuid: {SchemaGuid}");

        return schema;
    }

    /// <summary>
    /// Null values are stored as empty strings, so a record read back never has null string fields.
    /// </summary>
    private static void Set(
        Entity entity,
        Schema schema,
        string fieldName,
        string value)
    {
        var field = schema.GetField(fieldName);

        entity.Set(field, value ?? string.Empty);
    }

    private static string Get(
        Entity entity,
        Schema schema,
        string fieldName)
    {
        var field = schema.GetField(fieldName);

        // A field the schema lacks reads as empty instead of throwing.
        if (field is null)
        {
            return string.Empty;
        }

        return entity.Get<string>(field) ?? string.Empty;
    }

    /// <summary>
    /// Sorted by Name with the default culture-sensitive string comparison.
    /// </summary>
    public IReadOnlyList<DynamoVaultExistingGraph> List(Document document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        return [.. GetExistingGraphs(document)
            .OrderBy(x => x.Name)];
    }

    /// <summary>
    /// Returns null for a null id, an id that is not a DataStorage, or a storage without this
    /// schema's entity; a returned record has DynJson already decompressed.
    /// </summary>
    public DynamoVaultGraphRecord? Load(
        Document document,
        ElementId storageId)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (storageId == null)
        {
            return null;
        }

        if (document.GetElement(storageId) is not DataStorage storage)
        {
            return null;
        }

        var schema = GetOrCreateSchema();

        return ReadRecord(storage, schema);
    }

    /// <summary>
    /// Deletes only an element carrying this schema's entity. A null id returns silently, and any
    /// other mismatch logs a warning and throws PersonalToolException.
    /// </summary>
    public void Delete(
        Document document,
        ElementId storageId)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (storageId == null)
        {
            return;
        }

        // Uses Lookup rather than GetOrCreateSchema: if the schema is not loaded, no element can
        // hold its entity, so the method goes straight to the warning and the exception.
        var schema = Schema.Lookup(SchemaGuid);

        if (schema is not null
            && document.GetElement(storageId) is DataStorage storage
            && storage.GetEntity(schema).IsValid())
        {
            document.Delete(storageId);

            Logger.Write(
                $"DynamoVault storage deletion staged. "
                + $"ElementId: {storageId.ToLongValue()}");

            return;
        }

        Logger.Write(
            $"DynamoVault storage was not deleted because element "
            + $"{storageId.ToLongValue()} is not a DynamoVault storage in this document.",
            LogLevel.Warning);

        throw new PersonalToolException("DynamoVault.Window.GraphMissing");
    }

    /// <summary>
    /// Rewrites the whole record with only InputSummaryJson changed, so the graph JSON is
    /// decompressed by Load and compressed again by Save. A null document throws from Load, and a
    /// null or unknown id throws InvalidOperationException.
    /// </summary>
    public void UpdateInputSummary(
        Document document,
        ElementId storageId,
        string inputSummaryJson)
    {
        var record = Load(document, storageId);

        if (record is null)
        {
            throw new InvalidOperationException(
                "DynamoVault graph storage could not be loaded.");
        }

        record.InputSummaryJson = inputSummaryJson ?? string.Empty;

        // Passing storageId makes Save reuse the same element; Load has already shown it is a
        // DataStorage, so no new element is created.
        Save(document, record, storageId);

        Logger.Write(
            $"DynamoVault input summary update staged. "
            + $"ElementId: {storageId.ToLongValue()}");
    }
}
