// Stand-in for Autodesk RevitAPI (host program, not served by any registry): extensible storage.
// Schemas are registered for the session; an element keeps a copy of one entity per schema, set
// inside a transaction; DataStorage is a plain element that carries entities.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public partial class Field
    {
        internal Field(Schema schema, string name, Type valueType) { Schema = schema; FieldName = name; ValueType = valueType; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        internal string FieldName { get; }
        internal Type ValueType { get; }
    }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        internal Schema(SchemaBuilder builder)
        {
            GUID = builder.Guid;
            SchemaName = builder.SchemaName;
            ReadAccessLevel = builder.ReadAccessLevel;
            WriteAccessLevel = builder.WriteAccessLevel;
            VendorId = builder.VendorId;
            _fields.AddRange(builder.Fields.Select(field => new Field(this, field.FieldName, field.ValueType)));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        public string VendorId { get; }

        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var schema) ? schema : null; }
        public Field GetField(string name) => _fields.FirstOrDefault(field => field.FieldName == name);

        internal static Schema Register(SchemaBuilder builder)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(builder.Guid))
                    throw new Exceptions.InvalidOperationException("A schema with this GUID is already registered.");
                var schema = new Schema(builder);
                Registered.Add(schema.GUID, schema);
                return schema;
            }
        }
    }

    public partial class SchemaBuilder
    {
        internal readonly List<FieldBuilder> Fields = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid) { Guid = guid; }
        internal Guid Guid { get; }
        internal string SchemaName { get; private set; }
        internal AccessLevel ReadAccessLevel { get; private set; }
        internal AccessLevel WriteAccessLevel { get; private set; }
        internal string VendorId { get; private set; }

        public SchemaBuilder SetSchemaName(string name) { SchemaName = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { WriteAccessLevel = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { VendorId = vendorId; return this; }

        public FieldBuilder AddSimpleField(string name, Type type)
        {
            if (Fields.Any(field => field.FieldName == name)) throw new Exceptions.ArgumentException("A field named " + name + " already exists.");
            var field = new FieldBuilder(name, type);
            Fields.Add(field);
            return field;
        }

        public Schema Finish() => Schema.Register(this);
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        internal Entity(Entity other) { Schema = other.Schema; foreach (var pair in other._values) _values[pair.Key] = pair.Value; }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value)
        {
            if (Schema == null || field == null || field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            if (field.ValueType != typeof(FieldType)) throw new Exceptions.ArgumentException("The value type does not match the field.");
            _values[field.FieldName] = value;
        }

        public FieldType Get<FieldType>(Field field)
        {
            if (Schema == null || field == null || field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            return _values.TryGetValue(field.FieldName, out var value) ? (FieldType)value : default(FieldType);
        }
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

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        public Entity GetEntity(Schema schema) => schema != null && _entities.TryGetValue(schema.GUID, out var entity) ? new Entity(entity) : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            Document?.RequireTransaction();
            _entities[entity.SchemaGUID] = new Entity(entity);
            Document?.NoteModified(Id);
        }
    }
}
