/*
 * Writes the attribute lines that follow a component's geometry in the piping component text.
 * These are optional comment messages, a cut-length attribute taken from the element's mark,
 * catalog supplementary attributes, the insulation state, and identifying model data. Every method
 * appends to a StringBuilder supplied by the caller, so the caller decides whether the text
 * reaches the output. The dispatch code mostly passes a per-element buffer that is merged only
 * when the element has no error. The methods that read parameters catch and log their own
 * exceptions, so one unreadable parameter never stops the other elements from being exported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Compatibility;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;

namespace SOLRONIX.Export.Pcf
{
    public static partial class PcfBuilder
    {
        /// <summary>
        /// Emits a MESSAGE block that places the element's instance comment at the element's
        /// position. It does this only when the comments-as-messages setting is on. An element with
        /// no comment, an empty comment or no position writes nothing, and no error result is
        /// produced in any of these cases.
        /// </summary>
        private static void BuildMessage(StringBuilder stringBuilder, Element element)
        {
            try
            {
                // The setting is checked before any parameter is read, so turning it off costs
                // nothing per element.
                if (!Configuration.SettingsManager.Iso.IncludeCommentsAsMessages)
                {
                    return;
                }

                if (element == null)
                {
                    Logger.Write("Element is null.", LogLevel.Warning);
                    return;
                }

                Parameter comment = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (comment == null || !comment.HasValue)
                {
                    return;
                }

                string commentValue = comment.AsString();
                if (string.IsNullOrEmpty(commentValue))
                {
                    return;
                }

                // Without a position the block could not be anchored, so nothing is written rather
                // than a MESSAGE without coordinates.
                XYZ position = ElementGeometry.GetPosition(element);
                if (position == null)
                {
                    return;
                }

                stringBuilder.AppendLine("MESSAGE");
                stringBuilder.AppendLine(_points.Format(position, Formatting.PcfPointType.Coordinates, 0));
                stringBuilder.AppendLine($"    TEXT   {commentValue}");
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Writes a cut-length bill-of-material attribute from the element's Mark, but only when
        /// the trimmed mark contains the text "PL", compared case-sensitively. A mark "PL-12"
        /// writes BOMCOLUMN_CutLength_PL-12, while "pl-12" or an empty mark writes nothing.
        /// </summary>
        private static void BuildCutLength(StringBuilder stringBuilder, Element element)
        {
            try
            {
                if (element == null)
                {
                    Logger.Write("Element is null.", LogLevel.Warning);
                    return;
                }

                Parameter cutLength = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (cutLength?.HasValue != true)
                {
                    return;
                }

                string markValue = cutLength.AsString()?.Trim();
                if (string.IsNullOrEmpty(markValue))
                {
                    return;
                }

                if (markValue.IndexOf("PL", StringComparison.Ordinal) >= 0)
                {
                    stringBuilder.AppendLine($"    COMPONENT-ATTRIBUTE80   BOMCOLUMN_CutLength_{markValue}");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private static List<ParsingResult> BuildSupplementaryAttributes(
    StringBuilder stringBuilder,
    Element element,
    ComponentType componentType,
    Dictionary<string, string> elementValues)
        {
            List<ParsingResult> results = new List<ParsingResult>();

            // The catalog list is filtered by the type's attribute names, so lines follow catalog
            // order, and names that the catalog does not define are never written.
            List<SupplementaryAttributeDefinition> attributeDefinitions = ComponentCatalog.SupplementaryAttributes.Where(x => componentType.SupplementaryAttributes.Contains(x.Name)).ToList();

            foreach (var definition in attributeDefinitions)
            {
                // With insulation export on, INSULATION and INSULATION-SPEC are written by
                // BuildInsulationAttributes from the model, so the mapped values are skipped to
                // avoid writing them twice.
                if (Configuration.SettingsManager.Iso.IncludeInsulations && (definition.Name == "INSULATION" || definition.Name == "INSULATION-SPEC"))
                {
                    continue;
                }

                // A supplementary attribute with no value, or an empty value, is left out instead
                // of being written blank.
                if (elementValues.TryGetValue(definition.Name, out var value) && !string.IsNullOrEmpty(value))
                {
                    stringBuilder.AppendLine($"    {definition.Name} {value}");
                }
            }

            return results;
        }

        /// <summary>
        /// Writes INSULATION ON with the spec name when the element has a reference insulation
        /// type, and INSULATION OFF otherwise. A read failure also falls back to OFF, so the
        /// insulation line is present for every element once the setting is on.
        /// </summary>
        private static void BuildInsulationAttributes(StringBuilder stringBuilder, Element element)
        {
            if (!Configuration.SettingsManager.Iso.IncludeInsulations || element == null)
            {
                return;
            }

            try
            {
                Parameter insulationTypeParameter = element.get_Parameter(BuiltInParameter.RBS_REFERENCE_INSULATION_TYPE);
                string insulationSpec = GetInsulationSpec(insulationTypeParameter, element.Document);

                if (string.IsNullOrWhiteSpace(insulationSpec))
                {
                    stringBuilder.AppendLine("    INSULATION OFF");
                    return;
                }

                stringBuilder.AppendLine("    INSULATION ON");
                stringBuilder.AppendLine($"    INSULATION-SPEC {insulationSpec}");
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                stringBuilder.AppendLine("    INSULATION OFF");
            }
        }

        /// <summary>
        /// Resolves the insulation type to a name. An ElementId parameter is looked up in the
        /// document and that element's trimmed name is used; other storage types fall back to the
        /// string value, then the display value. A missing value, the invalid id or an element that
        /// can't be found all give an empty string, which the caller treats as no insulation.
        /// </summary>
        private static string GetInsulationSpec(Parameter insulationTypeParameter, Document document)
        {
            if (insulationTypeParameter?.HasValue != true)
            {
                return string.Empty;
            }

            if (insulationTypeParameter.StorageType == StorageType.ElementId)
            {
                ElementId insulationTypeId = insulationTypeParameter.AsElementId();
                if (insulationTypeId == null || insulationTypeId == ElementId.InvalidElementId)
                {
                    return string.Empty;
                }

                return document?.GetElement(insulationTypeId)?.Name?.Trim() ?? string.Empty;
            }

            return (insulationTypeParameter.AsString() ?? insulationTypeParameter.AsValueString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Appends family and type names, or the pipe type name, plus the element id and unique id,
        /// so each written component can be traced back to its model element. The unique id is
        /// written twice: once as a numbered attribute and once as the component identifier. An
        /// element with an invalid id gets none of these lines.
        /// </summary>
        private static void BuildRevitElementInformation(Element element, StringBuilder sb)
        {
            if (element.Id == ElementId.InvalidElementId)
            {
                return;
            }

            // check if it is a pipe or a familyinstance
            if (element is FamilyInstance familyInstance)
            {
                sb.AppendLine($"    COMPONENT-ATTRIBUTE90 (Revit Family Name) {familyInstance.Symbol.Family.Name}");
                sb.AppendLine($"    COMPONENT-ATTRIBUTE91 (Revit Family Type) {familyInstance.Symbol.Name}");
            }
            else if (element is Autodesk.Revit.DB.Plumbing.Pipe pipe)
            {
                sb.AppendLine($"    COMPONENT-ATTRIBUTE91 (Revit Pipe Type)   {pipe.Name}");
            }

            // Für alle Element-Typen
            sb.AppendLine($"    COMPONENT-ATTRIBUTE92 (Revit ElementId)   {RevitCompatibility.GetElementId(element)}");
            sb.AppendLine($"    COMPONENT-ATTRIBUTE93 (Revit UniqueId)    {element.UniqueId}");
            sb.AppendLine($"    UNIQUE-COMPONENT-IDENTIFIER               {element.UniqueId}");
        }
    }
}
