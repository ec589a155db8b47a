// Stand-in for Autodesk RevitAPI (host program, not served by any registry): extensible storage.
// Schemas are registered for the session; entities are plain field/value maps kept on elements,
// doubles with a spec stored in internal units.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string Documentation { get; internal set; }
        public string VendorId { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        internal List<Field> Fields { get; } = new List<Field>();

        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var schema) ? schema : null; }
        public static IList<Schema> ListSchemas() { lock (Registered) return Registered.Values.ToList(); }
        public Field GetField(string name) => Fields.FirstOrDefault(field => field.FieldName == name);
        public IList<Field> ListFields() => Fields.ToList();
        public bool IsValidObject => true;

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type valueType) { Schema = schema; FieldName = name; ValueType = valueType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ForgeTypeId SpecTypeId { get; internal set; } = new ForgeTypeId();
        public ForgeTypeId GetSpecTypeId() => SpecTypeId;
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public FieldBuilder SetSpec(ForgeTypeId specTypeId) { Field.SpecTypeId = specTypeId; return this; }
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public partial class SchemaBuilder
    {
        private readonly Schema _schema;
        public SchemaBuilder(Guid guid) { _schema = new Schema(guid); }
        public SchemaBuilder SetSchemaName(string name) { _schema.SchemaName = name; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _schema.Documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _schema.VendorId = vendorId; return this; }
        public FieldBuilder AddSimpleField(string name, Type type)
        {
            var field = new Field(_schema, name, type);
            _schema.Fields.Add(field);
            return new FieldBuilder(field);
        }
        public Schema Finish() => Schema.Register(_schema);
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity source) { Schema = source.Schema; foreach (var pair in source._values) _values[pair.Key] = pair.Value; }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;

        public void Set<T>(Field field, T value) { Check(field); _values[field.FieldName] = value; }
        public void Set(Field field, double value, ForgeTypeId unitTypeId) { Check(field); _values[field.FieldName] = UnitUtils.ConvertToInternalUnits(value, unitTypeId); }
        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
        public T Get<T>(Field field) { Check(field); return _values.TryGetValue(field.FieldName, out var value) && value is T typed ? typed : default(T); }
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
        public T Get<T>(Field field, ForgeTypeId unitTypeId)
        {
            Check(field);
            if (!_values.TryGetValue(field.FieldName, out var value) || !(value is double internalValue)) return default(T);
            return (T)(object)UnitUtils.ConvertFromInternalUnits(internalValue, unitTypeId);
        }

        private void Check(Field field)
        {
            if (Schema == null || field == null || field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        public Entity GetEntity(Schema schema) => schema != null && _entities.TryGetValue(schema.GUID, out var entity) ? new Entity(entity) : new Entity();
        public void SetEntity(Entity entity)
        {
            Document?.RequireTransaction();
            _entities[entity.Schema.GUID] = new Entity(entity);
            Document?.NoteModified(Id);
        }
        public bool DeleteEntity(Schema schema)
        {
            Document?.RequireTransaction();
            return _entities.Remove(schema.GUID);
        }
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
    }

    public partial class DataStorage : Element
    {
        public static DataStorage Create(Document document)
        {
            document.RequireTransaction();
            return document.AddElement(new DataStorage());
        }
    }
}
