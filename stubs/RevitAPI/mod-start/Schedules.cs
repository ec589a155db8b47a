// Stand-in for Autodesk RevitAPI (host program, not served by any registry): what the schedule
// export adds to the schedule stand-in (field names, specs, format options, sort order, footers and
// totals, table columns), units and format options, rooms, spaces, family instances, floors and
// materials as far as the export reads them, and analytical associations.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ScheduleSortOrder { Ascending, Descending }
    public enum ScheduleFieldDisplayType { Standard, Totals, MinMax, Max, Min }

    public partial class ViewSchedule
    {
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
    }

    public partial class TableSectionData
    {
        public int NumberOfColumns { get; set; }
        public int LastRowNumber => FirstRowNumber + NumberOfRows - 1;
        public int LastColumnNumber => FirstColumnNumber + NumberOfColumns - 1;
    }

    public partial class ScheduleDefinition
    {
        public bool ShowGrandTotal { get; set; }
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId) => AddField(new SchedulableField(fieldType, parameterId));
    }

    public partial class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public bool Equals(ScheduleFieldId other) => other is not null && other.IntegerValue == IntegerValue;
        public static bool operator ==(ScheduleFieldId a, ScheduleFieldId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ScheduleFieldId a, ScheduleFieldId b) => !(a == b);
    }

    public partial class ScheduleField
    {
        private FormatOptions _formatOptions = new FormatOptions();
        public string Name { get; set; } = string.Empty;
        public ScheduleFieldDisplayType DisplayType { get; set; }
        public ForgeTypeId SpecTypeId { get; set; } = new ForgeTypeId();
        public string GetName() => Name;
        public ForgeTypeId GetSpecTypeId() => SpecTypeId;
        public FormatOptions GetFormatOptions() => new FormatOptions(_formatOptions);
        public void SetFormatOptions(FormatOptions options) { _formatOptions = new FormatOptions(options); }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder sortOrder) : this(fieldId) { SortOrder = sortOrder; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowFooter { get; set; }
    }

    public partial class Phase : Element { }

    public partial class Material
    {
        public ElementId StructuralAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class FloorType : ElementType
    {
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class Floor : Element
    {
        public FloorType FloorType => Document?.GetElement(GetTypeId()) as FloorType;
    }

    public partial class FamilyInstance
    {
        public ElementId StructuralMaterialId { get; set; } = ElementId.InvalidElementId;
        public Architecture.Room Room { get; set; }
        public Architecture.Room FromRoom { get; set; }
        public Architecture.Room ToRoom { get; set; }
        public Mechanical.Space Space { get; set; }
        // The stand-in keeps no rooms per phase: each phase answers the element's rooms.
        public Architecture.Room get_Room(Phase phase) => Room;
        public Architecture.Room get_FromRoom(Phase phase) => FromRoom;
        public Architecture.Room get_ToRoom(Phase phase) => ToRoom;
        public Mechanical.Space get_Space(Phase phase) => Space;
    }

    public partial class Element
    {
        /// <summary>Material quantities a caller assigns: material id to (area, volume, is paint).</summary>
        public Dictionary<ElementId, (double Area, double Volume, bool Paint)> MaterialQuantities { get; } = new Dictionary<ElementId, (double, double, bool)>();
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            MaterialQuantities.Where(pair => pair.Value.Paint == returnPaintMaterials).Select(pair => pair.Key).ToList();
        /// <summary>
        /// The paint flag is not read here: the stored area comes back for either value, while
        /// Revit gives the painted area when it is true and the material's own area when it is
        /// false.
        /// </summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial) =>
            MaterialQuantities.TryGetValue(materialId, out var quantity) ? quantity.Area : 0;
        public double GetMaterialVolume(ElementId materialId) =>
            MaterialQuantities.TryGetValue(materialId, out var quantity) ? quantity.Volume : 0;
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId General { get; } = new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public static partial class SpecUtils
    {
        public static bool IsSpec(ForgeTypeId typeId) => typeId != null && typeId.TypeId.StartsWith("autodesk.spec", StringComparison.Ordinal);
    }

    public static partial class LabelUtils
    {
        /// <summary>The label is the spec's name from its type id, e.g. "length" for the length spec.</summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId)
        {
            var id = specTypeId.TypeId;
            var start = id.LastIndexOf(':') + 1;
            var end = id.IndexOf('-', start);
            var name = end < 0 ? id.Substring(start) : id.Substring(start, end - start);
            return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }

    public partial class FormatOptions
    {
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(ForgeTypeId unitTypeId) { UnitTypeId = unitTypeId; }
        public FormatOptions(FormatOptions other) { UseDefault = other.UseDefault; UnitTypeId = other.UnitTypeId; Accuracy = other.Accuracy; SymbolTypeId = other.SymbolTypeId; }
        public bool UseDefault { get; set; }
        public ForgeTypeId UnitTypeId { get; set; } = UnitTypeId_General;
        public double Accuracy { get; set; } = 0.01;
        public ForgeTypeId SymbolTypeId { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetUnitTypeId() => UnitTypeId;
        private static ForgeTypeId UnitTypeId_General => DB.UnitTypeId.General;
    }

    public partial class FormatValueOptions
    {
        public FormatOptions FormatOptions { get; private set; }
        public void SetFormatOptions(FormatOptions options) { FormatOptions = new FormatOptions(options); }
        public FormatOptions GetFormatOptions() => FormatOptions;
    }

    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();
        /// <summary>Length, area, volume and number are the modifiable specs the stand-in knows.</summary>
        public static bool IsModifiableSpec(ForgeTypeId specTypeId) =>
            specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume || specTypeId == SpecTypeId.Number;
        /// <summary>A project's default units: millimetres, square and cubic metres; plain numbers have none.</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            new FormatOptions(_options.TryGetValue(specTypeId, out var options) ? options
                : new FormatOptions(specTypeId == SpecTypeId.Length ? UnitTypeId.Millimeters : specTypeId == SpecTypeId.Area ? UnitTypeId.SquareMeters
                    : specTypeId == SpecTypeId.Volume ? UnitTypeId.CubicMeters : UnitTypeId.General) { UseDefault = false });
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) { _options[specTypeId] = new FormatOptions(options) { UseDefault = false }; }
    }

    public partial class Document
    {
        private Units _units;
        public Units GetUnits() => _units ?? (_units = new Units());
    }

    public static partial class UnitFormatUtils
    {
        /// <summary>Units symbols the stand-in writes after the number; other units have none.</summary>
        internal static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>
        {
            [UnitTypeId.Millimeters.TypeId] = "mm",
            [UnitTypeId.Meters.TypeId] = "m",
            [UnitTypeId.SquareMeters.TypeId] = "m²",
            [UnitTypeId.CubicMeters.TypeId] = "m³",
        };

        /// <summary>
        /// Converts the internal value to the options' unit, rounds it to the accuracy and adds the
        /// unit symbol, e.g. 0 in millimetres with accuracy 0.1 gives "0.0 mm".
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            var options = formatValueOptions?.GetFormatOptions() ?? units.GetFormatOptions(specTypeId);
            if (options.UseDefault) options = units.GetFormatOptions(specTypeId);
            var unit = options.GetUnitTypeId();
            // General numbers carry no unit and are shown as they are stored.
            var converted = unit == UnitTypeId.General ? value : UnitUtils.ConvertFromInternalUnits(value, unit);
            // Accuracy here only picks the number of decimals. For example, 0.01 gives
            // round(-log10 0.01) = 2, and any accuracy of 1 or more gives 0. So an accuracy such
            // as 5 or 0.25 is not rounded to a multiple of itself, as Revit rounds it.
            var decimals = options.Accuracy >= 1 ? 0 : (int)Math.Round(-Math.Log10(options.Accuracy));
            var text = converted.ToString("F" + decimals, CultureInfo.InvariantCulture);
            // The symbol comes from the unit alone, and neither the options' SymbolTypeId nor
            // forEditing is read. Revit writes a symbol only when the options' SymbolTypeId names
            // one.
            return Symbols.TryGetValue(unit.TypeId, out var symbol) ? text + " " + symbol : text;
        }
    }

}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        public Architecture.Room Room { get; set; }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element { }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>Pairs of analytical and physical elements of a document, as a caller adds them.</summary>
    public partial class AnalyticalToPhysicalAssociationManager
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, AnalyticalToPhysicalAssociationManager> Managers =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Document, AnalyticalToPhysicalAssociationManager>();

        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document document) =>
            Managers.GetValue(document, _ => new AnalyticalToPhysicalAssociationManager());


        // Nothing in the stand-in creates analytical associations.
        public ElementId GetAssociatedElementId(ElementId elementId) => ElementId.InvalidElementId;
    }
}
