/*
 * Keeps one assembly parameter synchronization record per Revit user inside the project, as an
 * extensible-storage entity on a DataStorage element holding the user name, an enabled flag and
 * the selected parameter keys as a JSON string array. Both loaders resolve the schema, find the
 * current user's element and read one field. They return empty defaults when no element exists,
 * but throw when the record is unreadable, blank-keyed or duplicated. Saving first runs both
 * loaders so a damaged record stops the write, then normalizes the keys and writes a fresh entity
 * inside its own transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.AssemblyParameterSync
{
    internal static class AssemblyParameterSyncStorage
    {
        private const string SchemaName = "TelretiaAssemblyParameterSyncUserSettings";
        private const string UserNameFieldName = "UserName";
        private const string EnabledFieldName = "Enabled";
        private const string SelectedParameterKeysFieldName = "SelectedParameterKeysJson";
        /// <summary>
        /// Fixed schema identity; Schema.Lookup finds the existing definition by this value, so
        /// changing it would leave every stored record unreadable by this code.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("89E23A56-DA31-4B1A-AE87-28B05EE76A95");

        /// <summary>
        /// Returns the current user's keys in an ordinal (case-sensitive) set; a null document or a
        /// user with no record yields an empty set, while a blank user name, an invalid entity or a
        /// bad key list throws.
        /// </summary>
        internal static HashSet<string> LoadSelectedParameterKeys(Document document)
        {
            var userName = GetCurrentUserName(document);
            if (document == null)
                return new HashSet<string>(StringComparer.Ordinal);

            if (string.IsNullOrWhiteSpace(userName))
                throw new InvalidOperationException("The current Revit user name is unavailable; assembly synchronization settings cannot be loaded.");

            var schema = GetOrCreateSchema();
            var storage = FindUserSettingsDataStorage(document, schema, userName);
            if (storage == null)
                return new HashSet<string>(StringComparer.Ordinal);

            var entity = storage.GetEntity(schema);
            if (!entity.IsValid())
                throw new System.IO.InvalidDataException("Assembly parameter synchronization settings are no longer available.");

            var serializedKeys = entity.Get<string>(schema.GetField(SelectedParameterKeysFieldName));
            // A null field is parsed as an empty string; a null list or any blank entry such as
            // ["a", ""] is treated as corruption rather than filtered out.
            var keys = JsonConvert.DeserializeObject<List<string>>(serializedKeys ?? string.Empty);
            if (keys == null || keys.Any(string.IsNullOrWhiteSpace))
                throw new System.IO.InvalidDataException("Assembly parameter synchronization contains an invalid parameter selection.");

            return new HashSet<string>(keys, StringComparer.Ordinal);
        }

        /// <summary>
        /// Uses the same lookup as LoadSelectedParameterKeys but reads only the flag, so a user
        /// without a record counts as disabled.
        /// </summary>
        internal static bool LoadEnabled(Document document)
        {
            var userName = GetCurrentUserName(document);
            if (document == null)
                return false;

            if (string.IsNullOrWhiteSpace(userName))
                throw new InvalidOperationException("The current Revit user name is unavailable; assembly synchronization settings cannot be loaded.");

            var schema = GetOrCreateSchema();
            var storage = FindUserSettingsDataStorage(document, schema, userName);
            if (storage == null)
                return false;

            var entity = storage.GetEntity(schema);
            if (!entity.IsValid())
                throw new System.IO.InvalidDataException("Assembly parameter synchronization settings are no longer available.");

            return entity.Get<bool>(schema.GetField(EnabledFieldName));
        }

        /// <summary>
        /// Returns true only when the transaction commits; every blocked or failed path logs and
        /// returns false, and exceptions, including those from the validating loads, are caught
        /// here rather than passed to the caller.
        /// </summary>
        internal static bool SaveUserSettings(Document document, bool enabled, IEnumerable<string> parameterKeys)
        {
            if (document == null)
            {
                Logger.Write(
                    "Assembly parameter synchronization settings save was blocked because no document is available.",
                    LogLevel.Warning,
                    nameof(SaveUserSettings));
                return false;
            }

            string documentTitle = "<unavailable>";
            try
            {
                documentTitle = document.Title;

                // Validate the existing user-visible storage before replacing it. A corrupt entity must
                // remain diagnosable instead of being silently replaced with an empty default entity.
                LoadSelectedParameterKeys(document);
                LoadEnabled(document);

                // This method opens its own transaction, so it refuses to run while the document
                // is read-only or already inside a transaction.
                if (document.IsReadOnly || document.IsModifiable)
                {
                    Logger.Write(
                        $"Assembly parameter synchronization settings save was blocked. Document: '{documentTitle}'; read-only: {document.IsReadOnly}; active transaction: {document.IsModifiable}.",
                        LogLevel.Warning,
                        nameof(SaveUserSettings));
                    return false;
                }

                var userName = GetCurrentUserName(document);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    Logger.Write(
                        "Assembly parameter synchronization settings could not be saved because the Revit user name is empty.",
                        LogLevel.Warning,
                        nameof(SaveUserSettings));
                    return false;
                }

                // Blank keys are dropped, duplicates removed and the rest sorted ordinally, so
                // input ["b", " ", "a", "b"] is stored as ["a","b"]; a null sequence stores an
                // empty array.
                var selectedKeys = parameterKeys?
                    .Where(parameterKey => !string.IsNullOrWhiteSpace(parameterKey))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(parameterKey => parameterKey, StringComparer.Ordinal)
                    .ToList() ?? new List<string>();
                var serializedKeys = JsonConvert.SerializeObject(selectedKeys);
                var schema = GetOrCreateSchema();

                using (var transaction = new Transaction(document, i18n.GetString("AssemblyParameterSync_StorageTransactionName")))
                {
                    if (transaction.Start() != TransactionStatus.Started)
                    {
                        Logger.Write($"Assembly parameter synchronization settings save failed: the transaction did not start. Document: '{documentTitle}'.", LogLevel.Error, nameof(SaveUserSettings));
                        return false;
                    }

                    // Reuses the user's existing element when there is one, so each user keeps a
                    // single record; a new DataStorage is created only on the first save.
                    var storage = FindUserSettingsDataStorage(document, schema, userName) ??
                                 DataStorage.Create(document);
                    // A new entity carrying all three fields replaces whatever entity of this
                    // schema the element already held.
                    var entity = new Entity(schema);
                    entity.Set(schema.GetField(UserNameFieldName), userName);
                    entity.Set(schema.GetField(EnabledFieldName), enabled);
                    entity.Set(schema.GetField(SelectedParameterKeysFieldName), serializedKeys);
                    storage.SetEntity(entity);

                    var transactionStatus = transaction.Commit();
                    var committed = transactionStatus == TransactionStatus.Committed;
                    if (committed)
                        Logger.Write($"Assembly parameter synchronization user settings saved. Enabled: {enabled}. Parameter count: {selectedKeys.Count}.", LogLevel.Debug, nameof(SaveUserSettings));
                    else
                        Logger.Write($"Assembly parameter synchronization settings save failed: the transaction was not committed. Document: '{documentTitle}'; status: {transactionStatus}.", LogLevel.Error, nameof(SaveUserSettings));

                    return committed;
                }
            }
            catch (Exception ex)
            {
                Logger.Write($"Assembly parameter synchronization settings save failed. Document: '{documentTitle}'.", LogLevel.Error, nameof(SaveUserSettings));
                Logger.Write(ex, LogLevel.Error, nameof(SaveUserSettings));
                return false;
            }
        }

        /// <summary>
        /// The first call in a session builds and registers the definition, and later calls get it
        /// back from Schema.Lookup; vendor-level access limits reads and writes to add-ins carrying
        /// Globals.AddinVendorId.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("Stores project-specific assembly parameter synchronization settings for one Revit user.");
            builder.SetReadAccessLevel(AccessLevel.Vendor);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(Globals.AddinVendorId);
            builder.AddSimpleField(UserNameFieldName, typeof(string));
            builder.AddSimpleField(EnabledFieldName, typeof(bool));
            builder.AddSimpleField(SelectedParameterKeysFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Scans every DataStorage element for one whose entity names the user; Take(2) is enough
        /// to detect a duplicate without reading further, and two matches throw so neither record
        /// is picked arbitrarily.
        /// </summary>
        private static DataStorage FindUserSettingsDataStorage(Document document, Schema schema, string userName)
        {
            var userNameField = schema.GetField(UserNameFieldName);

            var persistedSettings = new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .Where(storage => IsUserSettingsDataStorage(storage, schema, userNameField, userName))
                .Take(2)
                .ToList();

            if (persistedSettings.Count > 1)
                throw new System.IO.InvalidDataException("The model contains duplicate assembly synchronization settings for the current user.");

            return persistedSettings.SingleOrDefault();
        }

        private static bool IsUserSettingsDataStorage(
            DataStorage dataStorage,
            Schema schema,
            Field userNameField,
            string userName)
        {
            var entity = dataStorage.GetEntity(schema);
            if (!entity.IsValid())
                return false;

            var storedUserName = entity.Get<string>(userNameField);
            // Matching ignores case, so "USER1" and "user1" share one record; an element without
            // this schema's entity never matches.
            return string.Equals(storedUserName, userName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Yields null when the document or its application is null; trimming makes padded names
        /// map to the same record.
        /// </summary>
        private static string GetCurrentUserName(Document document)
        {
            return document?.Application?.Username?.Trim();
        }
    }
}
