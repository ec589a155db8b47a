// Stand-in for Autodesk RevitAPI (host program, not served by any registry): extensible storage.
// Schemas are registered in memory per process; an element keeps one entity per schema, each
// field's value kept as given. Access levels are recorded; read/write access is always granted.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Schema
    {
        /// <summary>
        /// Schemas live only in this per-process table, so Lookup sees only schemas finished by
        /// SchemaBuilder in this run; Revit's Schema.Lookup also finds schemas that come in with
        /// opened documents.
        /// </summary>
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string VendorId { get; internal set; }
        public Guid ApplicationGUID { get; internal set; }
        public string Documentation { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        /// <summary>
        /// Always true here; Revit reports false for an object that is no longer valid.
        /// </summary>
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        /// <summary>
        /// Revit lets only the add-in with the matching vendor id or application GUID read or write
        /// under the Vendor and Application access levels. Here access is granted whatever the
        /// levels say.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        internal void AddField(Field field) => _fields.Add(field);

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.ContainsKey(schema.GUID))
                    throw new Exceptions.ArgumentException("A schema with GUID " + schema.GUID + " already exists.");
                Registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class SchemaBuilder : IDisposable
    {
        private readonly Schema _schema;
        private bool _finished;

        public SchemaBuilder(Guid guid) { _schema = new Schema(guid); }

        public bool Ready() => !string.IsNullOrEmpty(_schema.SchemaName);
        public void Dispose() { }

        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _schema.VendorId = vendorId; return this; }
        public SchemaBuilder SetApplicationGUID(Guid guid) { _schema.ApplicationGUID = guid; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _schema.Documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }
        public FieldBuilder AddSimpleField(string name, Type type) => Add(new Field(_schema, name, type, ContainerType.Simple));
        public FieldBuilder AddArrayField(string name, Type type) => Add(new Field(_schema, name, type, ContainerType.Array));

        public Schema Finish()
        {
            if (_finished) throw new InvalidOperationException("The schema builder has already finished.");
            _finished = true;
            return Schema.Register(_schema);
        }

        private FieldBuilder Add(Field field)
        {
            if (_schema.GetField(field.FieldName) != null) throw new Exceptions.ArgumentException("Field " + field.FieldName + " already exists.");
            _schema.AddField(field);
            return new FieldBuilder(field);
        }
    }

    public enum ContainerType { Simple, Array }

    public partial class FieldBuilder
    {
        private readonly Field _field;
        internal FieldBuilder(Field field) { _field = field; }
        public FieldBuilder SetDocumentation(string documentation) { _field.Documentation = documentation; return this; }
        public FieldBuilder SetSpec(ForgeTypeId spec) { _field.Spec = spec; return this; }
    }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type valueType, ContainerType containerType)
        {
            Schema = schema; FieldName = name; ValueType = valueType; ContainerType = containerType;
        }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
        public string Documentation { get; internal set; }
        internal ForgeTypeId Spec { get; set; }
        public ForgeTypeId GetSpecTypeId() => Spec ?? new ForgeTypeId();
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;

        public T Get<T>(Field field) => Get<T>(Checked(field).FieldName);
        /// <summary>
        /// The unit argument is dropped here and in the matching Set overloads. Revit converts
        /// values of measurable fields between internal units and the given unit, while this stub
        /// returns and stores them unchanged.
        /// </summary>
        public T Get<T>(Field field, ForgeTypeId unitTypeId) => Get<T>(field);
        public T Get<T>(string fieldName, ForgeTypeId unitTypeId) => Get<T>(fieldName);
        public T Get<T>(string fieldName)
        {
            CheckedName(fieldName);
            // A stored value of another type gives default(T) here, where Revit throws because T
            // does not match the field's value type.
            return _values.TryGetValue(fieldName, out var value) && value is T typed ? typed : default;
        }

        public void Set<T>(Field field, T value) => Set(Checked(field).FieldName, value);
        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Set(field, value);
        public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Set(fieldName, value);
        public void Set<T>(string fieldName, T value)
        {
            CheckedName(fieldName);
            // Any value is stored without a check against the field's ValueType or ContainerType,
            // while Revit rejects a value whose type does not fit the field.
            _values[fieldName] = value;
        }

        public void Clear(string fieldName) { CheckedName(fieldName); _values.Remove(fieldName); }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        private Field Checked(Field field)
        {
            if (field == null || Schema == null || field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            return field;
        }

        private void CheckedName(string fieldName)
        {
            if (Schema == null || Schema.GetField(fieldName) == null) throw new Exceptions.ArgumentException("The schema has no field " + fieldName + ".");
        }
    }

    public partial class DataStorage : Element
    {
        public DataStorage() { }
        public DataStorage(Document document) : base(document) { }
        public static DataStorage Create(Document document)
        {
            if (document == null) throw new Exceptions.ArgumentNullException(nameof(document));
            if (!document.IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            return new DataStorage(document);
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>The stored entity of the schema, or an invalid entity when there is none.</summary>
        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Exceptions.ArgumentNullException(nameof(schema));
            return _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            if (Document != null && !Document.IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
            _entities[entity.SchemaGUID] = entity.Copy();
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
    }
}
