/*
 * Stores and reads one user's work-section settings in the Revit model as an Extensible Storage
 * entity on a DataStorage element, with one element per user name. Load and Save both find that
 * element by the current Revit user name through FindUserStorage, which matches names without
 * regard to case and throws when two elements match. Reading tries the current schema first and
 * then the legacy schema, and any field that schema lacks gets a default. Save must run inside an
 * open transaction and always writes a current-schema entity, creating the schema on first use.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using telretia.Core;

namespace telretia.Modules.WorkViews
{
    internal static class WorkViewStorage
    {
        /// <summary>
        /// Stored entities are found by these GUIDs. GetField looks fields up by the name constants
        /// below, so those names must match the ones already registered under SchemaGuid.
        /// </summary>
        private static readonly System.Guid SchemaGuid = new System.Guid("3F2B1962-F2C2-4E3D-BDAC-3DBA628A5EA6");
        private static readonly System.Guid LegacySchemaGuid = new System.Guid("8C8E5414-7C70-4E9F-98AD-550265165DC2");
        private const string SchemaName = "TelretiaWorkViewUserSettingsV3";
        private const string UserNameFieldName = "UserName";
        private const string ExpansionFieldName = "ExpansionMillimeters";
        private const string StepFieldName = "StepMillimeters";
        private const string PreserveZFieldName = "PreserveZ";
        private const string WorkSectionViewIdFieldName = "WorkSectionViewId";

        /// <summary>
        /// Returns defaults when there is no document or no stored element for this user. Throws
        /// when the user name is empty, when the user has two elements, or when a stored expansion
        /// or step is out of range.
        /// </summary>
        internal static WorkViewSettings Load(Document document)
        {
            var settings = new WorkViewSettings();
            if (document == null)
                return settings;

            var userName = GetCurrentUserName(document);
            if (string.IsNullOrWhiteSpace(userName))
                throw new InvalidOperationException("The current Revit user name is unavailable; work view settings cannot be loaded.");

            var schema = Schema.Lookup(SchemaGuid);
            var dataStorage = FindUserStorage(document, schema, userName);
            // When the element is found here, schema stays the legacy schema, so the reads below
            // use it and any field it lacks falls back to a default.
            if (dataStorage == null)
            {
                schema = Schema.Lookup(LegacySchemaGuid);
                dataStorage = FindUserStorage(document, schema, userName);
            }

            if (dataStorage == null)
                return settings;

            var entity = dataStorage.GetEntity(schema);
            if (!entity.IsValid())
                throw new InvalidDataException("Work view settings are no longer available.");

            // For example, a legacy entity with no StepMillimeters field gives a step of 10 rather
            // than an error.
            settings.ExpansionMillimeters = GetExpansionMillimeters(entity, schema);
            settings.StepMillimeters = GetStepMillimeters(entity, schema);
            settings.PreserveZ = GetBoolean(entity, schema, PreserveZFieldName, false);
            settings.WorkSectionViewId = GetElementId(entity, schema, WorkSectionViewIdFieldName);
            return settings;
        }

        /// <summary>
        /// The caller owns the transaction; this method only attaches the entity to a storage
        /// element.
        /// </summary>
        internal static void Save(Document document, WorkViewSettings settings)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (!document.IsModifiable)
                throw new InvalidOperationException("Work view settings must be saved inside an active transaction.");

            // The result is discarded. Its effect is that any exception Load raises on duplicate
            // or out-of-range stored settings stops the save before anything is written.
            Load(document);

            var userName = GetCurrentUserName(document);
            if (string.IsNullOrWhiteSpace(userName))
                throw new InvalidOperationException("The current Revit user name is empty.");

            var schema = GetOrCreateSchema();
            // Uses the user's current-schema element first, then their legacy element, and creates
            // a DataStorage only when neither exists. This way a user never gets a second element
            // that FindUserStorage would reject as a duplicate.
            var dataStorage = FindUserStorage(document, schema, userName)
                              ?? FindUserStorage(document, Schema.Lookup(LegacySchemaGuid), userName)
                              ?? DataStorage.Create(document);

            var entity = new Entity(schema);
            entity.Set(schema.GetField(UserNameFieldName), userName);
            // A negative expansion is stored as 0, so -5 becomes 0. The step is written unchanged,
            // and Load rejects a stored step of 0 or less.
            entity.Set(schema.GetField(ExpansionFieldName), Math.Max(0, settings.ExpansionMillimeters), UnitTypeId.Millimeters);
            entity.Set(schema.GetField(StepFieldName), settings.StepMillimeters, UnitTypeId.Millimeters);
            entity.Set(schema.GetField(PreserveZFieldName), settings.PreserveZ);
            // A null view id is stored as InvalidElementId.
            entity.Set(schema.GetField(WorkSectionViewIdFieldName), settings.WorkSectionViewId ?? ElementId.InvalidElementId);
            dataStorage.SetEntity(entity);
        }

        /// <summary>
        /// Schema.Lookup finds a schema already registered in the session, so the builder runs only
        /// the first time. A schema's fields cannot change after Finish for the same GUID.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("Stores project-specific work section settings for one Revit user.");
            // Vendor access means only add-ins whose vendor id equals Globals.AddinVendorId can
            // read or write these entities.
            builder.SetReadAccessLevel(AccessLevel.Vendor);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(Globals.AddinVendorId);

            builder.AddSimpleField(UserNameFieldName, typeof(string));
            // The length spec lets values be set and read in millimetres while Revit keeps them in
            // its internal length units.
            var expansionField = builder.AddSimpleField(ExpansionFieldName, typeof(double));
            expansionField.SetSpec(SpecTypeId.Length);
            var stepField = builder.AddSimpleField(StepFieldName, typeof(double));
            stepField.SetSpec(SpecTypeId.Length);
            builder.AddSimpleField(PreserveZFieldName, typeof(bool));
            builder.AddSimpleField(WorkSectionViewIdFieldName, typeof(ElementId));

            return builder.Finish();
        }

        /// <summary>
        /// Returns null when the schema is not registered or has no UserName field, so a missing
        /// legacy schema simply yields no match.
        /// </summary>
        private static DataStorage FindUserStorage(Document document, Schema schema, string userName)
        {
            if (schema == null)
                return null;

            var userNameField = schema.GetField(UserNameFieldName);
            if (userNameField == null)
                return null;

            // Take(2) stops the scan at a second match, which is all that is needed to detect a
            // duplicate.
            var stores = new FilteredElementCollector(document)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .Where(storage => IsUserStorage(storage, schema, userNameField, userName))
                .Take(2)
                .ToList();

            if (stores.Count > 1)
                throw new InvalidDataException("The model contains duplicate work view settings for the current user.");

            return stores.SingleOrDefault();
        }

        private static bool IsUserStorage(DataStorage dataStorage, Schema schema, Field userNameField, string userName)
        {
            var entity = dataStorage.GetEntity(schema);
            if (!entity.IsValid())
                return false;

            var storedName = entity.Get<string>(userNameField);
            // Ordinal comparison that ignores case, so a stored "User1" matches a current "user1".
            // Elements without a valid entity under this schema are skipped above.
            return string.Equals(storedName, userName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Defaults to 100 mm when the schema has no expansion field. A stored NaN, infinite or
        /// negative value throws rather than being corrected.
        /// </summary>
        private static double GetExpansionMillimeters(Entity entity, Schema schema)
        {
            var field = schema.GetField(ExpansionFieldName);
            if (field == null)
                return WorkViewService.SelectionPaddingMillimeters;

            var value = entity.Get<double>(field, UnitTypeId.Millimeters);
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0)
                throw new InvalidDataException("Work view expansion is invalid.");

            return value;
        }

        /// <summary>
        /// Defaults to 10 mm when the field is absent. Unlike expansion, a stored 0 is also
        /// rejected, because the step must be positive.
        /// </summary>
        private static double GetStepMillimeters(Entity entity, Schema schema)
        {
            var field = schema.GetField(StepFieldName);
            if (field == null)
                return WorkViewService.StepMillimeters;

            var value = entity.Get<double>(field, UnitTypeId.Millimeters);
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
                throw new InvalidDataException("Work view step is invalid.");

            return value;
        }

        private static bool GetBoolean(Entity entity, Schema schema, string fieldName, bool defaultValue)
        {
            var field = schema.GetField(fieldName);
            return field != null ? entity.Get<bool>(field) : defaultValue;
        }

        /// <summary>
        /// Returns InvalidElementId both when the field is missing and when the stored value is
        /// null, so callers never see null.
        /// </summary>
        private static ElementId GetElementId(Entity entity, Schema schema, string fieldName)
        {
            var field = schema.GetField(fieldName);
            return field != null ? (entity.Get<ElementId>(field) ?? ElementId.InvalidElementId) : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Trimming keeps surrounding spaces from creating a separate user entry. A null Username
        /// stays null and makes Load and Save throw.
        /// </summary>
        private static string GetCurrentUserName(Document document)
        {
            return document.Application.Username?.Trim();
        }
    }
}
