// Stand-in for Autodesk RevitAPI (host program, not served by any registry): collectors and filters
// over the document's in-memory element list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Document _document;
        private IEnumerable<Element> _source;

        public FilteredElementCollector(Document document)
        {
            _document = document;
            _source = document.AllElements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _document = document;
            // An id that is not a view gives a null view here, so the visibility test is skipped,
            // unlike Revit, whose constructor throws an ArgumentException when viewId is not a
            // view.
            var view = document.GetElement(viewId) as View;
            // A schedule shows the elements of its definition's category (any category when it has none).
            var categoryId = (view as ViewSchedule)?.Definition.CategoryId ?? ElementId.InvalidElementId;
            // Apart from owner view and schedule category, visibility here comes only from
            // HiddenElementIds, unlike Revit, which also applies the view's own visibility
            // settings.
            _source = document.AllElements.Where(e => !(e is View) && !(e is ElementType) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId) && (view == null || view.IsVisibleInView(e))
                && (categoryId == ElementId.InvalidElementId || e.Category?.Id == categoryId));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _document = document;
            // An empty collection gives an empty collector here, unlike Revit, whose constructor
            // throws an ArgumentException for empty elementIds.
            var ids = new HashSet<ElementId>(elementIds);
            _source = document.AllElements.Where(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Where(Func<Element, bool> predicate) { _source = _source.Where(predicate).ToList(); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category != null && e.Category.Id.Value == (long)category);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(e => filter.PassesFilter(e));
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) { var set = new HashSet<ElementId>(ids); return Where(e => !set.Contains(e.Id)); }
        public FilteredElementCollector UnionWith(FilteredElementCollector other) { _source = _source.Union(other._source).OrderBy(e => e.Id.Value).ToList(); return this; }
        public FilteredElementCollector IntersectWith(FilteredElementCollector other) { _source = _source.Intersect(other._source).ToList(); return this; }

        /// <summary>
        /// Results can be read here before any filter is applied, unlike Revit, which throws an
        /// InvalidOperationException when a collector with no filter is read or iterated.
        /// </summary>
        public ICollection<ElementId> ToElementIds() => _source.Select(e => e.Id).ToList();
        public IList<Element> ToElements() => _source.ToList();
        public Element FirstElement() => _source.FirstOrDefault();
        public ElementId FirstElementId() => _source.FirstOrDefault()?.Id;
        public IEnumerator<Element> GetEnumerator() => _source.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract partial class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted) { Inverted = inverted; }
        public bool Inverted { get; }
        public bool PassesFilter(Element element) => Matches(element) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
        protected abstract bool Matches(Element element);
        public void Dispose() { }
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly long _category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { _category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { _category = categoryId.Value; }
        protected override bool Matches(Element element) => element.Category != null && element.Category.Id.Value == _category;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted) { _categories = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        protected override bool Matches(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { _type = type; }
        protected override bool Matches(Element element) => _type.IsInstanceOfType(element);
    }

    public partial class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        protected override bool Matches(Element element) => element is ElementType;
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : this(new List<ElementFilter> { a, b }) { }
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }
        protected override bool Matches(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly IList<ElementFilter> _filters;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : this(new List<ElementFilter> { a, b }) { }
        public LogicalAndFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }
        protected override bool Matches(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public partial class View
    {
        /// <summary>Stand-in only: ids hidden in this view (HideElements / UnhideElements keep them).</summary>
        public HashSet<ElementId> HiddenElementIds { get; } = new HashSet<ElementId>();

        public bool IsVisibleInView(Element element) => !HiddenElementIds.Contains(element.Id);
        public void HideElements(ICollection<ElementId> ids) { Document?.RequireTransaction(); foreach (var id in ids) HiddenElementIds.Add(id); }
        public void UnhideElements(ICollection<ElementId> ids) { Document?.RequireTransaction(); foreach (var id in ids) HiddenElementIds.Remove(id); }
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id) => mode != TemporaryViewMode.TemporaryHideIsolate || !TemporaryHiddenElementIds.Contains(id);
    }

    public enum TemporaryViewMode { TemporaryHideIsolate, RevealHiddenElements, WorksharingDisplay, TemporaryViewProperties }
}
