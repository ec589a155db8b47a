// Stand-in for Autodesk RevitAPI (host program, not served by any registry): element ids.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }
        [Obsolete("Use Value.")]
        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int Compare(ElementId other) => CompareTo(other);
        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
    }

    public partial class ElementSet : System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<Element> _items = new System.Collections.Generic.List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Element element) { if (!_items.Contains(element)) _items.Add(element); }
        public bool Contains(Element element) => _items.Contains(element);
        public void Clear() => _items.Clear();
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
