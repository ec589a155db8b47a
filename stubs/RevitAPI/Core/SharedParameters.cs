// Stand-in for Autodesk RevitAPI (host program, not served by any registry): shared parameter
// files, external definitions and parameter bindings. OpenSharedParameterFile reads the file named
// by SharedParametersFilename (groups and parameters in Revit's tab-separated format) and new
// definitions are appended to it; binding an external definition puts a SharedParameterElement
// into the document and keeps the binding in the document's BindingMap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only five groups exist here, while Revit's BuiltInParameterGroup has many more.
    /// ParameterUtils.GetParameterGroupTypeId below throws for any value but these five.
    /// </summary>
    public enum BuiltInParameterGroup : long
    {
        INVALID = -1,
        PG_DATA = -5000100,
        PG_TEXT = -5000131,
        PG_IDENTITY_DATA = -5000102,
        PG_GENERAL = -5000182,
        PG_CONSTRAINTS = -5000000
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.parameter.group:text-1.0.0");
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Constraints { get; } = new ForgeTypeId("autodesk.parameter.group:constraints-1.0.0");
    }

    public static partial class ParameterUtils
    {
        /// <summary>The group type id of a built-in parameter group (the groups listed in BuiltInParameterGroup).</summary>
        public static ForgeTypeId GetParameterGroupTypeId(BuiltInParameterGroup group)
        {
            switch (group)
            {
                case BuiltInParameterGroup.PG_DATA: return GroupTypeId.Data;
                case BuiltInParameterGroup.PG_TEXT: return GroupTypeId.Text;
                case BuiltInParameterGroup.PG_IDENTITY_DATA: return GroupTypeId.IdentityData;
                case BuiltInParameterGroup.PG_GENERAL: return GroupTypeId.General;
                case BuiltInParameterGroup.PG_CONSTRAINTS: return GroupTypeId.Constraints;
                default: throw new Exceptions.ArgumentException("The parameter group has no group type id.");
            }
        }
    }

    public static partial class SpecTypeId
    {
        /// <summary>
        /// Only a few specs are defined here; Revit's SpecTypeId and its nested classes hold many
        /// more.
        /// </summary>
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static partial class Reference
        {
            public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec:spec.reference.material-1.0.0");
        }
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid? GUID { get; set; }
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, DefinitionGroup group) : base(name)
        {
            DataType = dataType; GUID = guid; OwnerGroup = group;
        }
        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();
        internal Definitions(DefinitionGroup group) { _group = group; }
        public int Size => _items.Count;
        public Definition get_Item(string name) => _items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal));
        public bool Contains(Definition definition) => _items.Contains(definition);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null || string.IsNullOrWhiteSpace(options.Name) || options.Type == null || options.Type.Empty())
                throw new Exceptions.ArgumentException("The definition options are invalid.");
            if (get_Item(options.Name) != null || _group.File.Groups.SelectMany(g => g.Definitions).OfType<ExternalDefinition>().Any(d => options.GUID.HasValue && d.GUID == options.GUID.Value))
                throw new Exceptions.ArgumentException("A definition with this name or GUID already exists.");
            var definition = new ExternalDefinition(options.Name, options.Type, options.GUID ?? Guid.NewGuid(), _group)
            {
                Visible = options.Visible, Description = options.Description ?? string.Empty,
                UserModifiable = options.UserModifiable, HideWhenNoValue = options.HideWhenNoValue
            };
            _items.Add(definition);
            _group.File.Append(definition);
            return definition;
        }

        internal void Load(Definition definition) => _items.Add(definition);
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name) { File = file; Id = id; Name = name; Definitions = new Definitions(this); }
        internal DefinitionFile File { get; }
        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public int Size => _items.Count;
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.Ordinal));

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || get_Item(name) != null) throw new Exceptions.ArgumentException("The group name is invalid or exists.");
            var group = new DefinitionGroup(_file, _items.Count == 0 ? 1 : _items.Max(g => g.Id) + 1, name);
            _items.Add(group);
            _file.Append(group);
            return group;
        }

        internal void Load(DefinitionGroup group) => _items.Add(group);
        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A shared parameter file: *GROUP lines (ID, NAME) and *PARAM lines (GUID, NAME, DATATYPE, DATACATEGORY, GROUP, VISIBLE, DESCRIPTION, USERMODIFIABLE, HIDEWHENNOVALUE).</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] parts = line.Split('\t');
                if (parts[0] == "GROUP" && parts.Length >= 3 && int.TryParse(parts[1], out int id))
                    Groups.Load(new DefinitionGroup(this, id, parts[2]));
                else if (parts[0] == "PARAM" && parts.Length >= 7 && Guid.TryParse(parts[1], out Guid guid) && int.TryParse(parts[5], out int groupId))
                {
                    var group = Groups.FirstOrDefault(g => g.Id == groupId) ?? throw new InvalidDataException("Unknown group in shared parameter file: " + groupId);
                    group.Definitions.Load(new ExternalDefinition(parts[2], new ForgeTypeId(parts[3]), guid, group)
                    {
                        Visible = parts[6] == "1",
                        Description = parts.Length > 7 ? parts[7] : string.Empty,
                        UserModifiable = parts.Length <= 8 || parts[8] != "0",
                        HideWhenNoValue = parts.Length > 9 && parts[9] == "1"
                    });
                }
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Append(DefinitionGroup group) => File.AppendAllText(Filename, "GROUP\t" + group.Id + "\t" + group.Name + Environment.NewLine);

        internal void Append(ExternalDefinition d) => File.AppendAllText(Filename, string.Join("\t", "PARAM", d.GUID.ToString("D"), d.Name, d.GetDataType().TypeId, "", d.OwnerGroup.Id,
            d.Visible ? "1" : "0", d.Description, d.UserModifiable ? "1" : "0", d.HideWhenNoValue ? "1" : "0") + Environment.NewLine);
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>The document's bindings of parameter definitions to categories, keyed by the definition's name.</summary>
    public partial class BindingMap
    {
        private readonly Document _document;
        private readonly Dictionary<string, Binding> _bindings = new Dictionary<string, Binding>(StringComparer.Ordinal);
        internal BindingMap(Document document) { _document = document; }

        public int Size => _bindings.Count;
        public bool IsEmpty => _bindings.Count == 0;
        public bool Contains(Definition definition) => definition != null && _bindings.ContainsKey(definition.Name);
        public Binding this[Definition definition] => definition != null && _bindings.TryGetValue(definition.Name, out var b) ? b : null;

        public bool Insert(Definition definition, Binding binding) => Insert(definition, binding, GroupTypeId.Data);
        public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            Check(definition, binding);
            if (_bindings.ContainsKey(definition.Name)) return false;
            Bind(definition, binding, groupTypeId);
            return true;
        }

        public bool ReInsert(Definition definition, Binding binding) => ReInsert(definition, binding, definition?.GetGroupTypeId());
        public bool ReInsert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            Check(definition, binding);
            Bind(definition, binding, groupTypeId);
            return true;
        }

        public bool Remove(Definition definition) { _document.RequireModifiable(); return definition != null && _bindings.Remove(definition.Name); }

        private void Check(Definition definition, Binding binding)
        {
            if (definition == null || binding == null) throw new Exceptions.ArgumentNullException("definition");
            _document.RequireModifiable();
        }

        private void Bind(Definition definition, Binding binding, ForgeTypeId groupTypeId)
        {
            if (definition is ExternalDefinition external)
            {
                // Binding a shared parameter adds its element to the document (once per GUID).
                var element = SharedParameterElement.Lookup(_document, external.GUID)
                    ?? _document.AddElement(new SharedParameterElement { GuidValue = external.GUID, Name = external.Name, Definition = new InternalDefinition(external.Name) { DataType = external.GetDataType() } });
                element.Definition.GroupTypeId = groupTypeId;
            }
            else if (groupTypeId != null)
            {
                definition.GroupTypeId = groupTypeId;
            }
            _bindings[definition.Name] = binding;
        }
    }

    public partial class ParameterElement : Element
    {
        /// <summary>
        /// Definition has a public setter here; Revit's ParameterElement gives its definition only
        /// through GetDefinition.
        /// </summary>
        public Definition Definition { get; set; }
        public Definition GetDefinition() => Definition;
    }

    public partial class Document
    {
        private BindingMap _parameterBindings;
        public BindingMap ParameterBindings => _parameterBindings ??= new BindingMap(this);

        internal void RequireModifiable()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
        public TypeBinding NewTypeBinding(CategorySet categories) => new TypeBinding(categories);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private Creation.Application _create;
        public Creation.Application Create => _create ??= new Creation.Application();

        /// <summary>The file named by SharedParametersFilename, or null when it is not set or cannot be read.</summary>
        public DB.DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename))
                return null;
            try { return new DB.DefinitionFile(SharedParametersFilename); }
            catch (System.IO.IOException) { return null; }
            catch (System.IO.InvalidDataException) { return null; }
        }
    }
}
