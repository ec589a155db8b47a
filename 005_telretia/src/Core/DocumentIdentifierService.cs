/*
 * Keeps one GUID per Revit document in extensible storage so the same file can be recognised
 * later. Get and GetOrCreate both go through GetCore, which tries four places in order: V2 data on
 * DataStorage elements (projects only), V2 on the host element, V1 on the host, then V1 on
 * DataStorage elements. Only GetOrCreate writes, and only when nothing was found. It makes sure
 * the V2 schema exists, then stores a new GUID on a new DataStorage element for projects or on the
 * owner family for family files.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using telretia.Core.Helper.Revit;
using System;
using System.Linq;

namespace telretia.Core;

/// <summary>
/// Stores a stable identity for a Revit document inside document schema data.
/// </summary>
internal static class DocumentIdentifierService
{
    private static readonly Guid SchemaGuidV1 = new Guid("AA8E01EC-95F0-461E-83F3-9F6D64E6A924");
    private static readonly Guid SchemaGuidV2 = new Guid("397B2FAA-FAB4-4473-9B53-2DA1C47C8FDE");
    private const string SchemaNameV1 = "TelretiaDocumentIdentifierV1";
    private const string SchemaNameV2 = "TelretiaDocumentIdentifierV2";
    private const string FieldIdentifier = "Identifier";

    /// <summary>
    /// Gets the stored document identifier or creates it if absent.
    /// </summary>
    internal static Guid? GetOrCreate(Document document)
    {
        if (document == null)
        {
            return null;
        }

        try
        {
            // Found data, including legacy V1 data, is returned as it is; it is never migrated to
            // V2.
            var existing = GetCore(document);
            if (existing.HasValue)
            {
                return existing;
            }

            // A read-only document can't take new storage, so null is returned before any
            // transaction is tried.
            if (document.IsReadOnly)
            {
                Logger.Write("Document identifier is missing and cannot be created because the document is read-only.", LogLevel.Warning);
                return null;
            }

            // IsModifiable means a transaction is already open, and Revit won't start a second
            // one. Create therefore writes inside the caller's transaction, and committing is left
            // to the caller.
            if (document.IsModifiable)
            {
                return Create(document);
            }

            using (var transaction = new Transaction(document, i18n.GetString("Core_DocumentIdentifier_Create")))
            {
                if (transaction.Start() != TransactionStatus.Started)
                {
                    Logger.Write("Document identifier transaction could not be started.", LogLevel.Warning);
                    return null;
                }

                var created = Create(document);
                if (!created.HasValue)
                {
                    // Create returns null only for a family file without an owner family, and in
                    // that case it has written nothing.
                    transaction.RollBack();
                    return null;
                }

                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    Logger.Write("Document identifier transaction could not be committed.", LogLevel.Warning);
                    return null;
                }

                return created;
            }
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Warning);
            return null;
        }
    }

    /// <summary>
    /// Gets the stored document identifier without modifying the document.
    /// </summary>
    internal static Guid? Get(Document document)
    {
        if (document == null)
        {
            return null;
        }

        try
        {
            return GetCore(document);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Warning);
            return null;
        }
    }

    private static Guid? GetCore(Document document)
    {
        var current = GetFromDataStorage(document);
        if (current.HasValue)
        {
            return current;
        }

        var currentFromHost = GetV2FromHost(document);
        if (currentFromHost.HasValue)
        {
            return currentFromHost;
        }

        return GetLegacy(document);
    }

    /// <summary>
    /// Must run inside an open transaction, because it always sets an entity on an element and, for
    /// projects, adds a new element.
    /// </summary>
    private static Guid? Create(Document document)
    {
        var schema = GetOrCreateV2Schema();
        LogAccessContext(schema);
        var field = schema.GetField(FieldIdentifier);
        if (field == null)
        {
            throw new InvalidOperationException("The document identifier schema does not contain the identifier field.");
        }

        // The "D" format writes the hyphenated form without braces, which GetFromElement parses
        // back with Guid.TryParse.
        var identifier = Guid.NewGuid();
        var entity = new Entity(schema);
        entity.Set(field, identifier.ToString("D"));

        // GetFromDataStorage skips family files, so their identity goes on the owner family, where
        // GetV2FromHost finds it.
        if (document.IsFamilyDocument)
        {
            if (document.OwnerFamily == null)
            {
                Logger.Write("Document identifier storage host is not available.", LogLevel.Warning);
                return null;
            }

            document.OwnerFamily.SetEntity(entity);
        }
        else
        {
            // Each call adds another DataStorage element; when there are several,
            // GetFirstFromDataStorages takes the one with the lowest id.
            DataStorage.Create(document).SetEntity(entity);
        }

        Logger.Write($"Document identifier created: '{identifier:D}'.", LogLevel.Info);

        return identifier;
    }

    private static Guid? GetFromDataStorage(Document document)
    {
        var schema = Schema.Lookup(SchemaGuidV2);
        if (schema == null || document.IsFamilyDocument)
        {
            return null;
        }

        return GetFirstFromDataStorages(document, schema, "document identifiers");
    }

    private static Guid? GetV2FromHost(Document document)
    {
        var schema = Schema.Lookup(SchemaGuidV2);
        return schema == null
            ? null
            : GetFromElement(GetStorageHost(document), schema, FieldIdentifier);
    }

    private static Guid? GetLegacy(Document document)
    {
        var schema = Schema.Lookup(SchemaGuidV1);
        if (schema == null)
        {
            return null;
        }

        var current = GetFromElement(GetStorageHost(document), schema, FieldIdentifier);
        // A family file has only its host to check, so DataStorage elements are scanned for V1
        // data only in projects.
        if (current.HasValue || document.IsFamilyDocument)
        {
            return current;
        }

        return GetFirstFromDataStorages(document, schema, "legacy document identifiers");
    }

    /// <summary>
    /// Elements are ordered by id so the choice is repeatable. Example: ids 500 and 812 holding
    /// different GUIDs return the one from 500 and log a warning, while equal GUIDs return it
    /// without a warning.
    /// </summary>
    private static Guid? GetFirstFromDataStorages(Document document, Schema schema, string description)
    {
        var identifiers = new System.Collections.Generic.List<Tuple<long, Guid>>();

        foreach (var storage in new FilteredElementCollector(document)
            .OfClass(typeof(DataStorage))
            .Cast<DataStorage>()
            .OrderBy(storage => storage.Id.ToLongValue()))
        {
            var identifier = GetFromElement(storage, schema, FieldIdentifier);
            if (identifier.HasValue)
            {
                identifiers.Add(new Tuple<long, Guid>(storage.Id.ToLongValue(), identifier.Value));
            }
        }

        if (identifiers.Count == 0)
        {
            return null;
        }

        if (identifiers.Select(item => item.Item2).Distinct().Count() > 1)
        {
            Logger.Write(
                $"Multiple {description} found. Using storage element id '{identifiers[0].Item1}'.",
                LogLevel.Warning);
        }

        return identifiers[0].Item2;
    }

    private static Element GetStorageHost(Document document)
    {
        if (document == null)
        {
            return null;
        }

        return document.IsFamilyDocument
            ? document.OwnerFamily
            : document.ProjectInformation;
    }

    private static Guid? GetFromElement(Element element, Schema schema, string fieldName)
    {
        if (element == null || schema == null)
        {
            return null;
        }

        var field = schema.GetField(fieldName);
        if (field == null)
        {
            // A schema with the right GUID but without this field counts as damaged data, not as
            // an absent identity.
            throw new System.IO.InvalidDataException("The stored document identifier schema does not contain the identifier field.");
        }

        var entity = element.GetEntity(schema);
        if (!entity.IsValid())
        {
            return null;
        }

        var value = entity.Get<string>(field);
        // Malformed or empty text throws instead of returning null, so GetCore stops before trying
        // the later fallbacks.
        if (!Guid.TryParse(value, out var identifier))
        {
            throw new System.IO.InvalidDataException("The stored document identifier is invalid. Existing identity data was retained.");
        }

        return identifier;
    }

    /// <summary>
    /// Schemas are session-wide, so this one is built once and then reused for every document.
    /// </summary>
    private static Schema GetOrCreateV2Schema()
    {
        var schema = Schema.Lookup(SchemaGuidV2);
        if (schema != null)
        {
            return schema;
        }

        var builder = new SchemaBuilder(SchemaGuidV2);
        builder.SetSchemaName(SchemaNameV2);
        // Vendor-level read lets add-ins with the same vendor id read the identity, while
        // Application-level write lets only the add-in whose id matches SetApplicationGUID write
        // it. Both ids come from Globals.
        builder.SetReadAccessLevel(AccessLevel.Vendor);
        builder.SetWriteAccessLevel(AccessLevel.Application);
        builder.SetVendorId(Globals.AddinVendorId);
        builder.SetApplicationGUID(Globals.AddinId);
        builder.AddSimpleField(FieldIdentifier, typeof(string));
        var createdSchema = builder.Finish();
        Logger.Write(
            $"Document identifier schema created. SchemaName: '{SchemaNameV2}'. SchemaGuid: '{SchemaGuidV2:D}'. LegacySchemaName: '{SchemaNameV1}'.",
            LogLevel.Info);

        return createdSchema;
    }

    private static void LogAccessContext(Schema schema)
    {
        // Diagnostics only: failures here are logged and swallowed so they never stop Create. The
        // active and expected add-in ids are logged together because Application-level write
        // access depends on them matching.
        try
        {
            var activeAddIn = Globals.App?.ActiveAddInId;
            var activeAddInText = activeAddIn == null
                ? "<null>"
                : activeAddIn.GetGUID().ToString("D");

            Logger.Write(
                $"Document identifier access context. ActiveAddInId: '{activeAddInText}'. ExpectedAddInId: '{Globals.AddinId:D}'. SchemaGuid: '{schema.GUID:D}'. SchemaVendorId: '{schema.VendorId}'. ExpectedVendorId: '{Globals.AddinVendorId}'. ReadAccessGranted: '{schema.ReadAccessGranted()}'. WriteAccessGranted: '{schema.WriteAccessGranted()}'. AssemblyPath: '{Globals.AssemblyPath}'. AssemblyVersion: '{Globals.AddinVersionNumber}'.",
                LogLevel.Info);
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Warning);
        }
    }
}
