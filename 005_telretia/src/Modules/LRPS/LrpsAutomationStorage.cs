/*
 * Keeps one on/off flag per Revit user inside the project file, using Revit extensible storage.
 * Each user's setting lives on its own DataStorage element, whose entity holds the user name and
 * the flag. A lookup scans the DataStorage elements and takes the first whose stored name matches
 * the current user, ignoring case. LoadEnabled only reads and treats every missing or failing case
 * as disabled. SaveEnabled opens its own transaction, so it must be called when no other
 * transaction is open, as the external event handler does. The schema is found by its fixed GUID
 * and built on first use.
 */
using telretia.Core;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Linq;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Stores the LRPS automatic update setting per Revit user name in the active Revit project.
    /// </summary>
    internal static class LrpsAutomationStorage
    {
        /// <summary>
        /// The GUID identifies the schema across sessions and projects; changing it would leave
        /// previously saved settings unreadable through this code.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("C254A6F5-1289-4481-93A3-B88115DC90D1");
        private const string SchemaName = "TelretiaLrpsAutomationUserSettings";
        private const string UserNameFieldName = "UserName";
        private const string EnabledFieldName = "Enabled";

        /// <summary>
        /// Loads the current user's LRPS automatic update setting.
        /// </summary>
        /// <param name="document">Active document.</param>
        /// <returns><c>true</c> when automatic parameter updates are enabled for the current user.</returns>
        internal static bool LoadEnabled(Document document)
        {
            // Every early exit returns false, so a caller cannot tell a disabled setting from no
            // document, no user name, no stored setting or an error.
            if (document == null)
            {
                return false;
            }

            try
            {
                string userName = GetCurrentUserName(document);
                if (string.IsNullOrWhiteSpace(userName))
                {
                    return false;
                }

                Schema schema = GetOrCreateSchema();
                DataStorage dataStorage = FindUserSettingsDataStorage(document, schema, userName);
                if (dataStorage == null)
                {
                    return false;
                }

                Entity entity = dataStorage.GetEntity(schema);
                // The entity is checked again before the flag is read; an invalid entity counts as
                // disabled.
                return entity.IsValid()
                    && entity.Get<bool>(schema.GetField(EnabledFieldName));
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Saves the current user's LRPS automatic update setting.
        /// </summary>
        /// <param name="document">Active document.</param>
        /// <param name="enabled">Automatic update state to store.</param>
        /// <returns><c>true</c> when the setting was committed successfully.</returns>
        internal static bool SaveEnabled(Document document, bool enabled)
        {
            if (document == null)
            {
                Logger.Write(
                    "LRPS automatic update setting save was blocked because no document is available.",
                    LogLevel.Warning);
                return false;
            }

            // This is set before the try block so the catch block can still log a placeholder when
            // reading Title itself throws.
            string documentTitle = "<unavailable>";

            try
            {
                documentTitle = document.Title;

                // IsModifiable is true when a transaction is already open on the document, and a
                // second Transaction cannot be started then, so the save is refused instead. A
                // read-only document cannot take the change at all.
                if (document.IsReadOnly || document.IsModifiable)
                {
                    Logger.Write(
                        $"LRPS automatic update setting save was blocked. Document: '{documentTitle}'; read-only: {document.IsReadOnly}; active transaction: {document.IsModifiable}.",
                        LogLevel.Warning);
                    return false;
                }

                string userName = GetCurrentUserName(document);
                // Whitespace-only names are rejected because the user name is the only key that
                // separates one user's setting from another's.
                if (string.IsNullOrWhiteSpace(userName))
                {
                    Logger.Write(
                        "LRPS automatic update setting could not be saved because the Revit user name is empty.",
                        LogLevel.Warning);
                    return false;
                }

                Schema schema = GetOrCreateSchema();
                using (Transaction transaction = new Transaction(document, i18n.GetString("LRPS_AutomationStorageTransactionName")))
                {
                    TransactionStatus startStatus = transaction.Start();
                    if (startStatus != TransactionStatus.Started)
                    {
                        Logger.Write(
                            $"LRPS automatic update setting save failed: the transaction did not start. Document: '{documentTitle}'.",
                            LogLevel.Error);
                        return false;
                    }

                    // Reusing the matching element keeps one element per user; a new DataStorage
                    // is created only on the first save for that user name.
                    DataStorage dataStorage = FindUserSettingsDataStorage(document, schema, userName)
                        ?? DataStorage.Create(document);

                    // A fresh entity replaces whatever entity of this schema the element held, so
                    // both fields are always written together.
                    Entity entity = new Entity(schema);
                    entity.Set(schema.GetField(UserNameFieldName), userName);
                    entity.Set(schema.GetField(EnabledFieldName), enabled);
                    dataStorage.SetEntity(entity);

                    TransactionStatus commitStatus = transaction.Commit();
                    // Any commit status other than Committed is reported as not saved.
                    bool isCommitted = commitStatus == TransactionStatus.Committed;
                    if (isCommitted)
                    {
                        Logger.Write($"LRPS automatic update setting saved. Enabled: {enabled}.", LogLevel.Debug);
                    }
                    else
                    {
                        Logger.Write(
                            $"LRPS automatic update setting save failed: the transaction was not committed. Document: '{documentTitle}'; status: {commitStatus}.",
                            LogLevel.Error);
                    }

                    return isCommitted;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(
                    $"LRPS automatic update setting save failed. Document: '{documentTitle}'.",
                    LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Gets or creates the LRPS user settings extensible storage schema.
        /// </summary>
        /// <returns>LRPS user settings schema.</returns>
        private static Schema GetOrCreateSchema()
        {
            // Schema.Lookup finds a schema already known to the Revit session, so the builder
            // below runs only when none exists yet.
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
            {
                return schema;
            }

            SchemaBuilder schemaBuilder = new SchemaBuilder(SchemaGuid);
            schemaBuilder.SetSchemaName(SchemaName);
            schemaBuilder.SetDocumentation("Stores project-specific LRPS automatic update settings for one Revit user.");
            // With vendor access, reading and writing these entities is limited to the add-in
            // whose vendor id matches Globals.AddinVendorId.
            schemaBuilder.SetReadAccessLevel(AccessLevel.Vendor);
            schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
            schemaBuilder.SetVendorId(Globals.AddinVendorId);
            schemaBuilder.AddSimpleField(UserNameFieldName, typeof(string));
            schemaBuilder.AddSimpleField(EnabledFieldName, typeof(bool));

            return schemaBuilder.Finish();
        }

        /// <summary>
        /// Finds the user settings data storage element for the current user.
        /// </summary>
        /// <param name="document">Document to search.</param>
        /// <param name="schema">LRPS user settings schema.</param>
        /// <param name="userName">Revit user name.</param>
        /// <returns>Matching data storage or <c>null</c>.</returns>
        private static DataStorage FindUserSettingsDataStorage(
            Document document,
            Schema schema,
            string userName)
        {
            Field userNameField = schema.GetField(UserNameFieldName);

            // This scans every DataStorage element in the document, and IsUserSettingsDataStorage
            // skips those without an entity of this schema. When several elements match, the first
            // in collector order wins.
            return new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(dataStorage => IsUserSettingsDataStorage(dataStorage, schema, userNameField, userName));
        }

        /// <summary>
        /// Determines whether a data storage element contains LRPS settings for the supplied user.
        /// </summary>
        /// <param name="dataStorage">Data storage element.</param>
        /// <param name="schema">LRPS user settings schema.</param>
        /// <param name="userNameField">UserName schema field.</param>
        /// <param name="userName">Revit user name.</param>
        /// <returns><c>true</c> when matching setting data exists.</returns>
        private static bool IsUserSettingsDataStorage(
            DataStorage dataStorage,
            Schema schema,
            Field userNameField,
            string userName)
        {
            Entity entity = dataStorage.GetEntity(schema);
            if (!entity.IsValid())
            {
                return false;
            }

            string storedUserName = entity.Get<string>(userNameField);

            // The comparison ignores case, so a stored "ABC" matches a current user name "abc" and
            // both users share one setting.
            return string.Equals(storedUserName, userName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the current Revit user name.
        /// </summary>
        /// <param name="document">Document providing the Revit application user name.</param>
        /// <returns>Trimmed Revit user name.</returns>
        private static string GetCurrentUserName(Document document)
        {
            // Null-conditional access yields null instead of throwing when the document,
            // application or name is missing, and callers treat null like whitespace. Trimming
            // means " abc " and "abc" map to the same stored setting.
            return document?.Application?.Username?.Trim();
        }
    }
}
