// Stand-in for Autodesk RevitAPI (host program, not served by any registry): extensible storage.
// Schemas are registered in memory for the session (as Revit keeps them per session); an element
// keeps one entity per schema, and entities keep their field values in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }
    public enum ContainerType { Simple = 0, Array = 1, Map = 2 }

    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        internal Schema(Guid guid, string name, AccessLevel read, AccessLevel write, string vendorId, string documentation, IEnumerable<Field> fields)
        {
            GUID = guid; SchemaName = name; ReadAccessLevel = read; WriteAccessLevel = write; VendorId = vendorId; Documentation = documentation;
            foreach (var f in fields) { f.Schema = this; _fields.Add(f); }
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; }
        public string Documentation { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out var s) ? s : null; }
        public static IList<Schema> ListSchemas() { lock (Registry) return Registry.Values.ToList(); }
        public static void EraseSchemaAndAllEntities(Schema schema) { lock (Registry) Registry.Remove(schema.GUID); }

        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => _fields.ToList();
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (Registry.TryGetValue(schema.GUID, out var existing)) return existing;
                Registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class Field
    {
        internal Field(string name, Type valueType, ContainerType containerType) { FieldName = name; ValueType = valueType; ContainerType = containerType; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
        public Schema Schema { get; internal set; }
        public string Documentation { get; set; } = string.Empty;
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
        public FieldBuilder SetDocumentation(string documentation) { Field.Documentation = documentation; return this; }
    }

    public partial class SchemaBuilder : IDisposable
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name = string.Empty;
        private string _vendorId = string.Empty;
        private string _documentation = string.Empty;
        private AccessLevel _read = AccessLevel.Public;
        private AccessLevel _write = AccessLevel.Public;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _read = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _write = level; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _vendorId = vendorId; return this; }
        public SchemaBuilder SetDocumentation(string documentation) { _documentation = documentation; return this; }
        public FieldBuilder AddSimpleField(string name, Type type) => Add(new Field(name, type, ContainerType.Simple));
        public FieldBuilder AddArrayField(string name, Type type) => Add(new Field(name, type, ContainerType.Array));
        public bool Ready() => !string.IsNullOrEmpty(_name);
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _read, _write, _vendorId, _documentation, _fields));
        public void Dispose() { }

        private FieldBuilder Add(Field field)
        {
            if (_fields.Any(f => f.FieldName == field.FieldName)) throw new Exceptions.ArgumentException("A field named " + field.FieldName + " already exists.");
            _fields.Add(field);
            return new FieldBuilder(field);
        }
    }

    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Guid guid) : this(Schema.Lookup(guid)) { }
        internal Entity(Entity source) { Schema = source.Schema; foreach (var v in source._values) _values[v.Key] = v.Value; }

        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValidObject => true;
        public bool IsValid() => Schema != null;

        public T Get<T>(string fieldName) => Get<T>(RequireField(fieldName));
        public T Get<T>(Field field)
        {
            if (field == null) throw new Exceptions.ArgumentNullException("field");
            return _values.TryGetValue(field.FieldName, out var value) && value is T typed ? typed : default;
        }

        public void Set<T>(string fieldName, T value) => Set(RequireField(fieldName), value);
        public void Set<T>(Field field, T value)
        {
            if (field == null) throw new Exceptions.ArgumentNullException("field");
            if (!field.ValueType.IsAssignableFrom(typeof(T)) && field.ContainerType == ContainerType.Simple)
                throw new Exceptions.InvalidOperationException("The field " + field.FieldName + " holds " + field.ValueType.Name + ".");
            _values[field.FieldName] = value;
        }

        public void Clear(string fieldName) => _values.Remove(fieldName);

        private Field RequireField(string name)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            return Schema.GetField(name) ?? throw new Exceptions.ArgumentException("The schema has no field " + name + ".");
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>A copy of the stored entity of the schema, or an invalid entity when none is stored.</summary>
        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Exceptions.ArgumentNullException("schema");
            return _entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            Document?.RequireTransaction();
            _entities[entity.SchemaGUID] = new Entity(entity);
            Document?.NoteModified(Id);
        }

        public bool DeleteEntity(Schema schema)
        {
            Document?.RequireTransaction();
            bool removed = schema != null && _entities.Remove(schema.GUID);
            if (removed) Document?.NoteModified(Id);
            return removed;
        }

        public IList<Guid> GetEntitySchemaGuids() => _entities.Keys.ToList();
    }

    public partial class DataStorage : Element
    {
        public DataStorage() { }

        public static DataStorage Create(Document document)
        {
            document.RequireTransaction();
            return document.AddElement(new DataStorage());
        }
    }
}
