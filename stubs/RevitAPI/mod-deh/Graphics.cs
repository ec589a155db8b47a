// Stand-in for Autodesk RevitAPI (host program, not served by any registry): colours, fill patterns
// and per-element graphic overrides of a view, kept in memory (nothing is drawn).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid => true;
    }

    public partial class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public Color CutLineColor { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        public Color CutForegroundPatternColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
    }

    public partial class View
    {
        private readonly Dictionary<long, OverrideGraphicSettings> _elementOverrides = new Dictionary<long, OverrideGraphicSettings>();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrides)
        {
            Document?.RequireTransaction();
            _elementOverrides[elementId.Value] = overrides;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
            => _elementOverrides.TryGetValue(elementId.Value, out var overrides) ? overrides : new OverrideGraphicSettings();
    }

    public partial class FillPattern
    {
        public bool IsSolidFill { get; set; }
    }

    public partial class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        public FillPatternElement(FillPattern pattern) { _pattern = pattern; }
        public FillPattern GetFillPattern() => _pattern;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException() { }
        public RegenerationFailedException(string message) : base(message) { }
    }
}
