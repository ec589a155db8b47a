// Stand-in for Autodesk RevitAPI (host program, not served by any registry): elements and parameters.
// An element keeps its name, category, type and parameters in memory; its document keeps the element.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element : IDisposable
    {
        private List<Parameter> _parameters = new List<Parameter>();
        private string _name = string.Empty;

        public Element() { }
        public Element(Document document) { document?.AddElement(this); }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public virtual string Name { get => _name; set => _name = value ?? string.Empty; }
        public Category Category { get; set; }
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public WorksetId WorksetId { get; set; } = WorksetId.InvalidWorksetId;
        public bool Pinned { get; set; }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ParameterSet Parameters { get { var set = new ParameterSet(); foreach (var p in _parameters) set.Insert(p); return set; } }
        public BoundingBoxXYZ StoredBoundingBox { get; set; }
        /// <summary>Stand-in only: the element whose deletion deletes this one too (as Revit deletes dependents).</summary>
        public ElementId DeletedWithId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;
        public ElementId ChangeTypeId(ElementId typeId) { Document?.RequireTransaction(); TypeId = typeId; Document?.NoteModified(Id); return ElementId.InvalidElementId; }
        /// <summary>
        /// The view argument is ignored and the stored box is returned for every view. Revit gives
        /// the box as the element appears in the given view, or the model box when the view is
        /// null.
        /// </summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => StoredBoundingBox;
        public IList<Parameter> GetOrderedParameters() => _parameters.ToList();
        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameter) => _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter);
        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.GUID == guid);
        /// <summary>
        /// Besides the same definition, this also matches a parameter whose definition merely has
        /// the same name, whereas Revit looks the parameter up by the definition itself.
        /// </summary>
        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition || p.Definition.Name == definition?.Name);

        /// <summary>Stand-in only: adds a parameter to this element (what Revit does through bindings and families).</summary>
        public Parameter AddParameter(string name, StorageType storageType, bool isReadOnly = false, Guid? guid = null)
        {
            var p = new Parameter(this, new InternalDefinition(name), storageType, isReadOnly) { GUID = guid ?? Guid.Empty, IsShared = guid.HasValue };
            _parameters.Add(p);
            return p;
        }

        /// <summary>Stand-in only: adds a built-in parameter to this element.</summary>
        public Parameter AddParameter(BuiltInParameter builtIn, StorageType storageType, bool isReadOnly = false)
        {
            var p = new Parameter(this, new InternalDefinition(builtIn.ToString()) { BuiltInParameter = builtIn }, storageType, isReadOnly);
            _parameters.Add(p);
            return p;
        }

        public virtual void Dispose() { }
    }

    public partial class ElementType : Element
    {
        public ElementType() { }
        public ElementType(Document document) : base(document) { }
        public virtual string FamilyName { get; set; } = string.Empty;
    }

    public partial class Parameter
    {
        private object _value;

        public Parameter(Element element, Definition definition, StorageType storageType, bool isReadOnly)
        {
            Element = element; Definition = definition; StorageType = storageType; IsReadOnly = isReadOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public Guid GUID { get; set; }
        public bool HasValue => _value != null;
        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(d.BuiltInParameter) : ElementId.InvalidElementId;
        public bool UserModifiable => !IsReadOnly;

        public string AsString() => StorageType == StorageType.String ? _value as string : null;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0d;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Gives the raw stored value in invariant culture, with no units or unit symbol, unlike
        /// Revit, which formats the value in the document's display units.
        /// </summary>
        public string AsValueString() => _value switch
        {
            null => null,
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => _value.ToString(),
        };

        public bool Set(string value) { if (IsReadOnly || StorageType != StorageType.String) return false; _value = value; Touch(); return true; }
        public bool Set(int value) { if (IsReadOnly || StorageType != StorageType.Integer) return false; _value = value; Touch(); return true; }
        public bool Set(double value) { if (IsReadOnly || StorageType != StorageType.Double) return false; _value = value; Touch(); return true; }
        public bool Set(ElementId value) { if (IsReadOnly || StorageType != StorageType.ElementId) return false; _value = value; Touch(); return true; }
        /// <summary>
        /// Reads only plain numbers in invariant culture, with no unit conversion, unlike Revit,
        /// which reads the text as a value in the document's display units.
        /// </summary>
        public bool SetValueString(string value)
        {
            if (IsReadOnly) return false;
            switch (StorageType)
            {
                case StorageType.String: _value = value; break;
                case StorageType.Integer when int.TryParse(value, out var i): _value = i; break;
                case StorageType.Double when double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d): _value = d; break;
                default: return false;
            }
            Touch();
            return true;
        }

        /// <summary>Stand-in only: sets the stored value without the read-only check (what Revit itself does).</summary>
        public void Store(object value) { _value = value; }

        private void Touch()
        {
            Element?.Document?.RequireTransaction();
            Element?.Document?.NoteModified(Element.Id);
        }
    }

    public partial class ParameterSet : System.Collections.IEnumerable
    {
        private readonly List<Parameter> _items = new List<Parameter>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Parameter item) { _items.Add(item); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract partial class Definition
    {
        protected Definition(string name) { Name = name; }
        public string Name { get; }
        public virtual ForgeTypeId GetDataType() => DataType ?? new ForgeTypeId(string.Empty);
        public ForgeTypeId DataType { get; set; }
        public ForgeTypeId GetGroupTypeId() => GroupTypeId ?? new ForgeTypeId(string.Empty);
        public ForgeTypeId GroupTypeId { get; set; }
    }

    public partial class InternalDefinition : Definition
    {
        public InternalDefinition(string name) : base(name) { }
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public bool Visible { get; set; } = true;
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public partial class Category
    {
        public Category(string name, BuiltInCategory builtIn = BuiltInCategory.INVALID)
        {
            Name = name; BuiltInCategory = builtIn; Id = new ElementId((long)builtIn);
        }
        public string Name { get; set; }
        public ElementId Id { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public bool AllowsBoundParameters { get; set; } = true;
        public Category Parent { get; set; }
        public static Category GetCategory(Document document, BuiltInCategory category) => document?.Settings.Categories.get_Item(category);
        public static Category GetCategory(Document document, ElementId id) => document?.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Id == id);
    }

    public partial class CategoryNameMap : System.Collections.IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(string name) => _items.Any(c => c.Name == name);
        public Category get_Item(string name) => _items.FirstOrDefault(c => c.Name == name);
        public Category get_Item(BuiltInCategory category) => _items.FirstOrDefault(c => c.BuiltInCategory == category);
        public void Insert(Category category) => _items.Add(category);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Categories : CategoryNameMap
    {
    }

    public partial class Settings
    {
        public Categories Categories { get; } = new Categories();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class CategorySet : System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<Category> _items = new System.Collections.Generic.List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (_items.Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Contains(category);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
