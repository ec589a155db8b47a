// Stand-in for Autodesk RevitAPI (host program, not served by any registry): view filters, Revit
// links, 3D view creation and the stored geometry of family instances. Filters test the values the
// elements keep in memory; geometry is what a caller stored, nothing is computed from a model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class FilterRule
    {
        internal abstract bool Matches(Element element);
    }

    public partial class FilterStringRule : FilterRule
    {
        public FilterStringRule(ElementId parameterId, string ruleString, bool caseSensitive) { ParameterId = parameterId; RuleString = ruleString; CaseSensitive = caseSensitive; }
        public ElementId ParameterId { get; }
        public string RuleString { get; }
        public bool CaseSensitive { get; }

        internal override bool Matches(Element element)
        {
            var builtIn = (BuiltInParameter)ParameterId.Value;
            var parameter = element.get_Parameter(builtIn) ?? element.Document?.GetElement(element.GetTypeId())?.get_Parameter(builtIn);
            string value = parameter?.AsString() ?? parameter?.AsValueString();
            return value != null && string.Equals(value, RuleString, CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, value, caseSensitive);
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly IList<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) : this(new List<FilterRule> { rule }, inverted) { }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted = false) : base(inverted) { _rules = rules; }
        protected override bool Matches(Element element) => _rules.All(r => r.Matches(element));
    }

    public partial class FilterElement : Element
    {
        public FilterElement() { }
    }

    public partial class ParameterFilterElement : FilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _filter;

        public ParameterFilterElement() { }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        {
            document.RequireTransaction();
            if (new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).Any(f => f.Name == name))
                throw new Exceptions.ArgumentException("The name " + name + " is already in use.");
            return document.AddElement(new ParameterFilterElement { Name = name, _categories = categories.ToList() });
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter filter)
        {
            var created = Create(document, name, categories);
            created._filter = filter;
            return created;
        }

        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public ElementFilter GetElementFilter() => _filter;
        public bool SetElementFilter(ElementFilter filter) { Document?.RequireTransaction(); _filter = filter; return true; }

        /// <summary>Stand-in only: whether the filter selects the element (its category is listed and the element filter passes).</summary>
        public bool Selects(Element element) => element.Category != null && _categories.Contains(element.Category.Id) && (_filter == null || _filter.PassesFilter(element));
    }

    public partial class RevitLinkType : ElementType
    {
        public RevitLinkType() { }
    }

    public partial class Element
    {
        public bool IsHidden(View view) => view != null && view.HiddenElementIds.Contains(Id);
    }

    public partial class Category
    {
        public bool IsTagCategory { get; set; }
    }

    public partial class View
    {
        /// <summary>Stand-in only: the parameters a template controls (set by a caller).</summary>
        public HashSet<ElementId> TemplateParameterIds { get; } = new HashSet<ElementId>();

        public ICollection<ElementId> GetTemplateParameterIds() => TemplateParameterIds.ToList();
    }

    public partial class View3D
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            return document.AddElement(new View3D { Name = "{3D}", TypeId = viewFamilyTypeId });
        }
    }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool IncludeNonVisibleObjects { get; set; }
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
    }

    public abstract partial class GeometryObject
    {
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects = new List<GeometryObject>();
        public GeometryElement() { }

        /// <summary>Stand-in only: the box around this geometry, as the caller stored it.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
        public void Add(GeometryObject geometryObject) => _objects.Add(geometryObject);
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in only: the family's geometry in its own coordinates, as the caller stored it.</summary>
        public GeometryElement OriginalGeometry { get; set; }

        /// <summary>
        /// The options are ignored in this stub, and the stored geometry comes back as is. Revit
        /// builds the geometry for the detail level and view the options give.
        /// </summary>
        public GeometryElement GetOriginalGeometry(Options options) => OriginalGeometry;
    }

    public abstract partial class Curve
    {
        /// <summary>The point at the parameter; normalized runs 0 at the start to 1 at the end (straight curves).</summary>
        public XYZ Evaluate(double parameter, bool normalized)
        {
            XYZ start = GetEndPoint(0), end = GetEndPoint(1);
            double t = normalized ? parameter : (Length == 0 ? 0 : parameter / Length);
            return start + (end - start) * t;
        }
    }
}
