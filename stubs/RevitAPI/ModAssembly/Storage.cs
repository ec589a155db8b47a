// Stand-in for Autodesk RevitAPI (host program, not served by any registry): extensible storage.
// Schemas are registered for the session (as in Revit); an entity keeps its field values in memory
// on the element that holds it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();
        internal Schema(Guid guid, string name, IEnumerable<Field> fields)
        {
            GUID = guid; SchemaName = name;
            foreach (var f in fields) { f.Schema = this; _fields.Add(f); }
        }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; } = string.Empty;
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;
        public string Documentation { get; internal set; } = string.Empty;
        public bool IsValidObject => true;
        public Field GetField(string fieldName) => _fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => _fields.ToList();
        public static Schema Lookup(Guid guid) { lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registered) return Registered.Values.ToList(); }
        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public Schema Schema { get; internal set; }
        public ForgeTypeId SpecTypeId { get; internal set; } = new ForgeTypeId();
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public FieldBuilder SetDocumentation(string documentation) => this;
        public FieldBuilder SetSpec(ForgeTypeId spec) { Field.SpecTypeId = spec; return this; }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name = string.Empty, _vendorId = string.Empty, _documentation = string.Empty;
        private AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;
        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) { var f = new Field(fieldName, fieldType); _fields.Add(f); return new FieldBuilder(f); }
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields) { VendorId = _vendorId, ReadAccessLevel = _read, WriteAccessLevel = _write, Documentation = _documentation });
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
        public void Set<T>(Field field, T value)
        {
            if (field == null || !field.ValueType.IsAssignableFrom(typeof(T))) throw new Exceptions.ArgumentException("The field type does not match the value.");
            _values[field.FieldName] = value;
        }
        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
        public T Get<T>(Field field) => field != null && _values.TryGetValue(field.FieldName, out var v) && v is T t ? t : default;
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
        internal Entity Copy() { var e = new Entity(Schema); foreach (var p in _values) e._values[p.Key] = p.Value; return e; }
    }

    public partial class DataStorage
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
        private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        public Entity GetEntity(Schema schema) => schema != null && _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        public void SetEntity(Entity entity)
        {
            Document?.RequireTransaction();
            _entities[entity.SchemaGUID] = entity.Copy();
            Document?.NoteModified(Id);
        }
        public bool DeleteEntity(Schema schema) { Document?.RequireTransaction(); return _entities.Remove(schema.GUID); }
        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
    }
}
