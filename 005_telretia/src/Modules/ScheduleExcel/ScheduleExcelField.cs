/*
 * Maps each column of a schedule to the element parameter it shows, reads that parameter as a
 * spreadsheet value, and turns a spreadsheet cell back into a pending parameter change. Load
 * builds one instance per field, in field order, each with a name unique within the schedule. The
 * constructor settles how the parameter is looked up and which display unit applies. Read and
 * Compare both go through Find, which walks the candidate elements that Sources yields for the
 * field type and takes the first one that carries the parameter. Read converts internal units to
 * display units, and Compare converts back, producing a ScheduleExcelChange only when the value
 * differs.
 */
namespace telretia.Modules.ScheduleExcel;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using telretia.Core.Helper.Revit;

/// <summary>
/// One schedule field as it is read from, and desired to be written to, the document.
/// </summary>
internal sealed class ScheduleExcelField
{
    /// <summary>Built-in parameter ids that are never written back.</summary>
    private static readonly HashSet<long> ProtectedParameters = new()
    {
        -1002050L, -1002051L, -1002052L, -1002062L, -1152384L, -1012101L, -1012100L, -1002064L,
        -1002063L, -1001305L, -1001304L, -1012201L, -1007110L, -1012030L, -1012023L, -1007235L,
        -1007201L, -1007200L, -1006922L, -1151210L, -1151209L, -1151208L, -1151207L, -1008620L,
        -1005500L, -1001107L, -1001105L, -1001103L, -1140036L, -1140334L, -1150115L, -1150114L,
        -1150113L, -1150112L, -1150110L, -1114251L, -1114172L, -1018257L, -1018256L, -1018255L,
        -1018254L, -1018023L, -1018022L, -1018021L, -1018020L, -1012809L, -1012800L, -1002107L,
        -1017701L, -1017733L, -1017604L, -1017603L, -1012819L, -1012836L, -1152335L, -1018361L,
        -1018305L, -1018300L, -1015000L, -1013411L, -1012701L, -1017705L, -1152385L, -1140217L,
    };

    private readonly Document _document;
    /// <summary>
    /// Phase of the schedule, or null when it has none; room and space lookups then use the
    /// instance's properties that take no phase.
    /// </summary>
    private readonly Phase? _phase;
    /// <summary>
    /// Stays INVALID for a non-built-in parameter, in which case _definition is used for the lookup
    /// instead.
    /// </summary>
    private readonly BuiltInParameter _builtInParameter;
    private readonly Definition? _definition;
    /// <summary>
    /// Left unset when the field has no modifiable spec; Read and Compare then pass doubles through
    /// in internal units.
    /// </summary>
    private readonly ForgeTypeId _unit;

    private ScheduleExcelField(Document document, Phase? phase, ScheduleField field, string name)
    {
        _document = document;
        _phase = phase;
        Field = field;
        Name = name;
        // Negative ids are built-in parameters and are cast straight to the enum. Zero or positive
        // ids are parameter elements whose definition is fetched. If that element is not a
        // ParameterElement, neither lookup key is set.
        var parameter = field.ParameterId.ToLongValue();
        _builtInParameter = parameter < 0 ? (BuiltInParameter)parameter : BuiltInParameter.INVALID;
        if (parameter >= 0)
            _definition = (document.GetElement(field.ParameterId) as ParameterElement)?.GetDefinition();
        var spec = field.GetSpecTypeId();
        // A field without a spec gets no type label, unit or number format.
        if (spec.Empty()) return;
        TypeLabel = IsSpec(spec) ? LabelUtils.GetLabelForSpec(spec) : string.Empty;
        if (!Units.IsModifiableSpec(spec)) return;
        var options = field.GetFormatOptions();
        // A field set to default formatting takes the project's format options for its spec.
        if (options.UseDefault) options = document.GetUnits().GetFormatOptions(spec);
        _unit = options.GetUnitTypeId();
        NumberFormat = ToExcelNumberFormat(document, spec, options);
    }

    internal ScheduleField Field { get; }
    internal string Name { get; }
    internal string TypeLabel { get; } = string.Empty;
    internal string? NumberFormat { get; }
    /// <summary>
    /// Count fields and fields displayed as totals.
    /// </summary>
    internal bool IsTotal => Field.FieldType == ScheduleFieldType.Count || Field.DisplayType == ScheduleFieldDisplayType.Totals;

    internal static List<ScheduleExcelField> Load(Document document, ViewSchedule schedule)
    {
        var phaseParameter = schedule.get_Parameter(BuiltInParameter.VIEW_PHASE);
        var phase = document.GetElement(phaseParameter?.AsElementId() ?? ElementId.InvalidElementId) as Phase;
        var names = new HashSet<string>(StringComparer.Ordinal);
        var fields = new List<ScheduleExcelField>();
        var definition = schedule.Definition;
        for (var i = 0; i < definition.GetFieldCount(); i++)
        {
            var field = definition.GetField(i);
            var raw = field.GetName();
            var name = raw;
            // Repeated headings get suffixes. Fields "Area", "Area", "Area" become "Area",
            // "Area(1)", "Area(2)". If a later suffix is already taken, the loop keeps counting.
            // The comparison is ordinal, so names differing only in case stay distinct. The import
            // matches sheet headers against these names.
            for (var suffix = 1; !names.Add(name); suffix++) name = $"{raw}({suffix})";
            fields.Add(new ScheduleExcelField(document, phase, field, name));
        }
        return fields;
    }

    internal ScheduleExcelValue Read(Element element)
    {
        switch (Field.FieldType)
        {
            case ScheduleFieldType.Count:
                return new ScheduleExcelValue(1, false, false);
            case ScheduleFieldType.MaterialQuantity:
                // When MaterialQuantity does not handle the parameter id, this falls through to
                // the normal parameter lookup.
                if (MaterialQuantity(element) is { } quantity) return new ScheduleExcelValue(quantity, false, false);
                break;
            case ScheduleFieldType.Percentage:
                return default;
        }

        var parameter = Find(element);
        if (parameter is null) return default;
        var editable = IsEditable(parameter);
        object value;
        switch (parameter.StorageType)
        {
            case StorageType.Double:
                value = _unit is null ? parameter.AsDouble() : UnitUtils.ConvertFromInternalUnits(parameter.AsDouble(), _unit);
                break;
            case StorageType.String:
                value = parameter.AsString() ?? string.Empty;
                break;
            case StorageType.Integer:
                // Yes/No parameters are exported as a boolean rather than 0 or 1.
                if (IsYesNo(parameter)) value = parameter.AsInteger() != 0;
                else
                {
                    var numeric = parameter.AsInteger();
                    var formatted = parameter.AsValueString();
                    // If the formatted text differs from the plain digits, the text is exported
                    // and the value is marked not editable, because Compare only parses numbers
                    // back. A value of 3 formatted as "3" stays numeric and editable.
                    var lookedUp = !string.IsNullOrEmpty(formatted) && formatted != numeric.ToString(CultureInfo.InvariantCulture);
                    editable &= !lookedUp;
                    value = lookedUp ? formatted! : numeric;
                }
                break;
            case StorageType.ElementId:
                // Element references are exported as their formatted text, or the referenced
                // element's name, and may be null. IsEditable never allows writing them.
                value = parameter.AsValueString() ?? _document.GetElement(parameter.AsElementId())?.Name;
                break;
            default:
                return default;
        }
        // The last flag records whether the parameter was found on an element type rather than on
        // the instance.
        return new ScheduleExcelValue(value, editable, parameter.Element is ElementType);
    }

    internal ScheduleExcelWriteResult Compare(Element element, object? value, out ScheduleExcelChange? change)
    {
        change = null;
        var parameter = Find(element);
        // Also covers count and percentage fields, for which Find yields nothing.
        if (parameter is null || !IsEditable(parameter)) return ScheduleExcelWriteResult.NotEditable;
        object converted;
        switch (parameter.StorageType)
        {
            case StorageType.Double:
                // An empty cell leaves a number untouched. For text, an empty cell converts to an
                // empty string and so clears the value.
                if (value is null) return ScheduleExcelWriteResult.Unchanged;
                if (!TryNumber(value, out var number)) return ScheduleExcelWriteResult.InvalidValue;
                // With a metre display unit, a cell value of 2.5 becomes about 8.2021 internal
                // feet before it is compared.
                var internalValue = _unit is null ? number : UnitUtils.ConvertToInternalUnits(number, _unit);
                if (SameNumber(internalValue, parameter.AsDouble())) return ScheduleExcelWriteResult.Unchanged;
                converted = internalValue;
                break;
            case StorageType.String:
                var text = System.Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                if (string.Equals(parameter.AsString() ?? string.Empty, text, StringComparison.Ordinal)) return ScheduleExcelWriteResult.Unchanged;
                converted = text;
                break;
            case StorageType.Integer:
                if (value is null) return ScheduleExcelWriteResult.Unchanged;
                int integer;
                if (IsYesNo(parameter))
                {
                    if (!TryBoolean(value, out var flag)) return ScheduleExcelWriteResult.InvalidValue;
                    integer = flag ? 1 : 0;
                }
                else if (TryNumber(value, out var rounded) && rounded == Math.Round(rounded) && rounded is >= int.MinValue and <= int.MaxValue)
                    integer = (int)rounded;
                else return ScheduleExcelWriteResult.InvalidValue;
                if (integer == parameter.AsInteger()) return ScheduleExcelWriteResult.Unchanged;
                converted = integer;
                break;
            default:
                return ScheduleExcelWriteResult.NotEditable;
        }
        change = new ScheduleExcelChange(parameter, converted);
        return ScheduleExcelWriteResult.Changed;
    }

    /// <summary>
    /// Tolerance is 1e-9 times the larger of 1 and |left|. For left = 1000, differences up to 1e-6
    /// count as equal; below magnitude 1, the bound is an absolute 1e-9.
    /// </summary>
    internal static bool SameNumber(double left, double right) => Math.Abs(left - right) <= 1e-9 * Math.Max(1, Math.Abs(left));

    /// <summary>Computed or aggregated fields that Revit does not accept editing.</summary>
    private bool IsEditable(Parameter parameter)
    {
        switch (Field.FieldType)
        {
            case ScheduleFieldType.Count:
            case ScheduleFieldType.Percentage:
            case ScheduleFieldType.Room:
            case ScheduleFieldType.FromRoom:
            case ScheduleFieldType.ToRoom:
            case ScheduleFieldType.ProjectInfo:
            case ScheduleFieldType.MaterialQuantity:
            case ScheduleFieldType.StructuralMaterial:
            case ScheduleFieldType.Space:
            case ScheduleFieldType.Analytical:
                return false;
            default:
                // Other fields are writable only when the parameter is not read-only, is not an
                // element reference, and its id is not in ProtectedParameters.
                return !parameter.IsReadOnly && parameter.StorageType is not StorageType.ElementId &&
                    !ProtectedParameters.Contains(Field.ParameterId.ToLongValue());
        }
    }

    /// <summary>
    /// Candidates are tried in Sources order, and null candidates are skipped. For ordinary fields
    /// an instance parameter therefore wins over a type parameter with the same definition.
    /// </summary>
    private Parameter? Find(Element element)
    {
        foreach (var source in Sources(element))
        {
            var parameter = source is not null ? _definition is not null ? source.get_Parameter(_definition)
                : _builtInParameter != BuiltInParameter.INVALID ? source.get_Parameter(_builtInParameter) : null : null;
            if (parameter is not null) return parameter;
        }
        return null;
    }

    private Element? TypeOf(Element element) => _document.GetElement(element.GetTypeId());
    /// <summary>
    /// A Space resolves to its room. A family instance resolves to its from-room, to-room or room
    /// according to the field type, using the schedule's phase when one is known. Anything else has
    /// no room.
    /// </summary>
    private Room? RoomOf(Element element) => element switch
    {
        Space space => space.Room,
        FamilyInstance instance => Field.FieldType switch
        {
            ScheduleFieldType.FromRoom => _phase is null ? instance.FromRoom : instance.get_FromRoom(_phase),
            ScheduleFieldType.ToRoom => _phase is null ? instance.ToRoom : instance.get_ToRoom(_phase),
            _ => _phase is null ? instance.Room : instance.get_Room(_phase),
        },
        _ => null,
    };
    private Element? AnalyticalOf(Element element) => _document.GetElement(Autodesk.Revit.DB.Structure.AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(_document)?.GetAssociatedElementId(element.Id) ?? ElementId.InvalidElementId);
    /// <summary>
    /// Tried in this order: the instance's own structural material, the floor type's material, the
    /// element's structural material parameter, and finally that parameter on the element's type.
    /// </summary>
    private Material? StructuralMaterialOf(Element element)
    {
        if (element is FamilyInstance { StructuralMaterialId: var ownId }
            && _document.GetElement(ownId) is Material own) return own;
        if (element is Floor floor && _document.GetElement(floor.FloorType.StructuralMaterialId) is Material floorMaterial)
            return floorMaterial;
        return _document.GetElement(element.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId()
            ?? ElementId.InvalidElementId) as Material
            ?? _document.GetElement(TypeOf(element)?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId()
                ?? ElementId.InvalidElementId) as Material;
    }
    /// <summary>
    /// Handles only three parameter ids. The first returns whether GetMaterialIds(true) is
    /// non-empty. The second and third sum the areas or the volumes over GetMaterialIds(false). Any
    /// other id returns null so that Read falls back to Find.
    /// </summary>
    private object? MaterialQuantity(Element element)
    {
        var parameterId = Field.ParameterId.ToLongValue();
        double value;
        if (parameterId == -1140359L) return element.GetMaterialIds(true).Count > 0;
        if (parameterId == -1140360L)
            value = element.GetMaterialIds(false).Sum(id => element.GetMaterialArea(id, false));
        else if (parameterId == -1140361L)
            value = element.GetMaterialIds(false).Sum(id => element.GetMaterialVolume(id));
        else return null;
        return _unit is null ? value : UnitUtils.ConvertFromInternalUnits(value, _unit);
    }
    private static bool IsYesNo(Parameter parameter) => parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
    private static bool IsSpec(ForgeTypeId spec) => SpecUtils.IsSpec(spec);
    /// <summary>
    /// Formats the value 0 with the field's options and derives the layout from the result. "0.00
    /// m²" gives the digits "0.00" and the symbol "m²", which yields 0.00 "m²". The result is null
    /// when the text does not start with digits or when the symbol itself contains digits.
    /// </summary>
    private static string? ToExcelNumberFormat(Document document, ForgeTypeId spec, FormatOptions options)
    {
        var formatting = new FormatValueOptions();
        formatting.SetFormatOptions(options);
        var representation = UnitFormatUtils.Format(document.GetUnits(), spec, 0, true, formatting);
        // Counts the leading run of digits and separators; the rest is treated as the unit symbol.
        var number = representation.TakeWhile(c => char.IsDigit(c) || c is '.' or ',').Count();
        // Double quotes are removed because the symbol is re-wrapped in quotes as a format
        // literal.
        var symbol = representation.Substring(number).Replace("\"", string.Empty).Trim();
        if (number == 0 || symbol.Any(char.IsDigit)) return null;
        var digits = representation.Substring(0, number);
        var separator = digits.LastIndexOfAny(['.', ',']);
        // For "0.00" the last separator sits at index 1, giving "0." plus 2 zeros. Digits with no
        // separator give "0".
        var format = separator < 0 ? "0" : "0." + new string('0', digits.Length - separator - 1);
        return symbol.Length == 0 ? format : $"{format} \"{symbol}\"";
    }
    /// <summary>
    /// Yields the candidate elements that may hold the field's parameter, in priority order; a
    /// candidate may be null.
    /// </summary>
    private IEnumerable<Element?> Sources(Element element)
    {
        switch (Field.FieldType)
        {
            case ScheduleFieldType.Room:
            case ScheduleFieldType.FromRoom:
            case ScheduleFieldType.ToRoom:
                yield return RoomOf(element);
                break;
            case ScheduleFieldType.ProjectInfo:
                yield return _document.ProjectInformation;
                break;
            case ScheduleFieldType.Space:
                yield return element is FamilyInstance fi ? _phase is null ? fi.Space : fi.get_Space(_phase) : null;
                break;
            case ScheduleFieldType.Analytical:
                yield return AnalyticalOf(element);
                break;
            case ScheduleFieldType.StructuralMaterial:
                var material = StructuralMaterialOf(element);
                // The structural asset element is offered before the material, so its parameter
                // wins when both carry it.
                yield return material is null ? null : _document.GetElement(material.StructuralAssetId);
                yield return material;
                break;
            case ScheduleFieldType.ElementType:
                yield return TypeOf(element);
                break;
            case ScheduleFieldType.Count:
            case ScheduleFieldType.Percentage:
                // Count and percentage fields have no source, so Find returns null for them.
                yield break;
            default:
                yield return element;
                yield return TypeOf(element);
                break;
        }
    }

    private static bool TryNumber(object value, out double number)
    {
        number = 0;
        switch (value)
        {
            case double actual:
                number = actual;
                return true;
            // The current culture is tried first so that a local decimal comma wins. Invariant
            // parsing then accepts "1.5". Values of other types, including bool, are rejected.
            case string text when double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number):
                return true;
            case string text:
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            default:
                return false;
        }
    }
    private static bool TryBoolean(object value, out bool flag)
    {
        flag = false;
        switch (value)
        {
            case bool actual: flag = actual; return true;
            // Only numeric 0 and 1 are accepted; any other number is invalid.
            case double number when number is 0 or 1: flag = number == 1; return true;
            case string text:
                var input = text.Trim().ToLowerInvariant();
                flag = input is "true" or "yes" or "ja" or "wahr" or "1";
                // Returns true only for a recognised word. Unrecognised text such as "maybe" is
                // reported as invalid rather than read as false.
                return flag || input is "false" or "no" or "nein" or "falsch" or "0";
            default:
                return false;
        }
    }
}
