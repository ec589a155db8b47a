// Stand-in for Autodesk RevitAPI (host program, not served by any registry): walking the document's
// parameter bindings. The key is the definition inside the document (a shared parameter's element
// definition, else the parameter element's definition of that name).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class BindingMap
    {
        public DefinitionBindingMapIterator ForwardIterator() =>
            new DefinitionBindingMapIterator(_bindings.Select(pair => new KeyValuePair<Definition, Binding>(DocumentDefinition(pair.Key), pair.Value)).ToList());

        private Definition DocumentDefinition(string name) =>
            _document.AllElements.OfType<ParameterElement>().FirstOrDefault(element => element.Definition?.Name == name)?.Definition
            ?? new InternalDefinition(name);
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }
}
