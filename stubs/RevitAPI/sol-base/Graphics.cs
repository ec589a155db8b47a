// Stand-in for Autodesk RevitAPI (host program, not served by any registry): colours, graphic
// overrides, fill patterns and view filters. A view keeps its overrides, hidden categories and
// filters in memory; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
        public bool IsValidObject => true;
    }

    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            if (other == null) return;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId; SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            CutForegroundPatternId = other.CutForegroundPatternId; CutForegroundPatternColor = other.CutForegroundPatternColor;
            ProjectionLineColor = other.ProjectionLineColor; ProjectionLineWeight = other.ProjectionLineWeight;
            CutLineColor = other.CutLineColor;
            Transparency = other.Transparency;
        }

        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        public Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;
        public int ProjectionLineWeight { get; private set; } = -1;
        public Color CutLineColor { get; private set; } = Color.InvalidColorValue;
        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        /// <summary>
        /// This stub makes no range check, while Revit throws for any weight other than -1 or a pen
        /// number from 1 to 16.
        /// </summary>
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        /// <summary>
        /// This stub makes no range check, while Revit throws for a transparency outside 0 to 100.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { Transparency = transparency; return this; }
    }

    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum DisplayStyle { Undefined = 0, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
    public enum FillPatternTarget { Drafting = 0, Model = 1 }
    public enum ViewFamily { Invalid = 0, ThreeDimensional = 102, FloorPlan = 109, Section = 113 }

    public partial class FillPattern
    {
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill) { Name = name; Target = target; IsSolidFill = isSolidFill; }
        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        public FillPatternElement() { }
        public FillPattern Pattern { get; set; }
        public FillPattern GetFillPattern() => Pattern;
        public static FillPatternElement Create(Document document, FillPattern pattern)
        {
            document.RequireTransaction();
            return document.AddElement(new FillPatternElement { Pattern = pattern, Name = pattern.Name });
        }
        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.Pattern?.Target == target);
    }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamilyType() { }
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _elementOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _categoryOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly HashSet<ElementId> _disabledFilters = new HashSet<ElementId>();
        private readonly HashSet<ElementId> _hiddenFilters = new HashSet<ElementId>();
        private readonly HashSet<ElementId> _hiddenCategories = new HashSet<ElementId>();

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool AreAnalyticalModelCategoriesHidden { get; set; }
        public bool AreAnnotationCategoriesHidden { get; set; }
        public bool AreImportCategoriesHidden { get; set; }
        public bool AreModelCategoriesHidden { get; set; }
        public bool ArePointCloudsHidden { get; set; }
        public bool AreCoordinationModelHandlesHidden { get; set; }

        public OverrideGraphicSettings GetElementOverrides(ElementId id) => _elementOverrides.TryGetValue(id, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings) { Document?.RequireTransaction(); _elementOverrides[id] = new OverrideGraphicSettings(settings); }
        public void SetCategoryOverrides(ElementId id, OverrideGraphicSettings settings) { Document?.RequireTransaction(); _categoryOverrides[id] = new OverrideGraphicSettings(settings); }

        /// <summary>
        /// Every category counts as hideable here, and SetCategoryHidden accepts any id. Revit
        /// answers false for categories that cannot be hidden in the view and throws when asked to
        /// hide one.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.Contains(categoryId);
        public void SetCategoryHidden(ElementId categoryId, bool hide) { Document?.RequireTransaction(); if (hide) _hiddenCategories.Add(categoryId); else _hiddenCategories.Remove(categoryId); }

        public ICollection<ElementId> GetFilters() => _filters.ToList();
        public void AddFilter(ElementId filterId) { Document?.RequireTransaction(); if (!_filters.Contains(filterId)) _filters.Add(filterId); }
        public void RemoveFilter(ElementId filterId) { Document?.RequireTransaction(); _filters.Remove(filterId); _filterOverrides.Remove(filterId); _disabledFilters.Remove(filterId); _hiddenFilters.Remove(filterId); }
        public bool GetIsFilterEnabled(ElementId filterId) => _filters.Contains(filterId) && !_disabledFilters.Contains(filterId);
        public void SetIsFilterEnabled(ElementId filterId, bool enable) { Document?.RequireTransaction(); RequireFilter(filterId); if (enable) _disabledFilters.Remove(filterId); else _disabledFilters.Add(filterId); }
        public bool GetFilterVisibility(ElementId filterId) => !_hiddenFilters.Contains(filterId);
        public void SetFilterVisibility(ElementId filterId, bool visible) { Document?.RequireTransaction(); RequireFilter(filterId); if (visible) _hiddenFilters.Remove(filterId); else _hiddenFilters.Add(filterId); }
        public void SetFilterOverrides(ElementId filterId, OverrideGraphicSettings settings) { Document?.RequireTransaction(); RequireFilter(filterId); _filterOverrides[filterId] = new OverrideGraphicSettings(settings); }

        private void RequireFilter(ElementId filterId)
        {
            if (!_filters.Contains(filterId)) throw new Exceptions.ArgumentException("The filter is not applied to the view.");
        }
    }
}
