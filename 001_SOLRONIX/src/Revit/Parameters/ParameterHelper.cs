/*
 * Reads element parameters and turns their values into text. Name lookup and placeholder expansion
 * go through ParameterPlaceholderSyntax, which receives callbacks that search the element's type
 * and the element itself. Dictionaries are flattened to text and read back using shared
 * separators.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.Parameters
{
    public static class ParameterHelper
    {
        /// <summary>
        /// A SubTransaction can only start inside an open transaction, so starting one and rolling
        /// it back at once returns true only when a transaction is open, and it leaves the document
        /// unchanged.
        /// </summary>
        public static bool IsTransactionActive(Document doc)
        {
            if (doc == null)
                return false;

            try
            {
                using (var subTrans = new SubTransaction(doc))
                {
                    subTrans.Start();
                    subTrans.RollBack();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        public static Parameter? GetParameterFromElementByName(Element? element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
                return null;

            // When the element has no type, this is null and the type lookup yields nothing.
            var elementType = element.Document.GetElement(element.GetTypeId());
            return ParameterPlaceholderSyntax.Find(
                parameterName,
                name => elementType?.GetParameters(name)?.FirstOrDefault(),
                name => element.GetParameters(name)?.FirstOrDefault());
        }

        internal static string GetParameterValueAsString(Parameter param, Document document)
        {
            if (param == null || !param.HasValue)
                return string.Empty;

            switch (param.StorageType)
            {
                case StorageType.String:
                    return param.AsString() ?? string.Empty;

                // Integers are printed as raw numbers, while doubles use the display string
                // formatted in the document's units.
                case StorageType.Integer:
                    return param.AsInteger().ToString();

                case StorageType.Double:
                    return param.AsValueString() ?? string.Empty;

                case StorageType.ElementId:
                    var elementId = param.AsElementId();
                    // Needs a non-null document here. An id that resolves to no element falls back
                    // to the parameter's display string.
                    var element = document.GetElement(elementId);
                    if (element != null)
                    {
                        return element.Name ?? string.Empty;
                    }
                    else
                    {
                        Logger.Write("ElementId parameter could not be resolved to a valid element.", LogLevel.Debug, "GetParameterValueAsString", SourceFilePath.SourcePath());
                        return param.AsValueString() ?? string.Empty;
                    }

                default:
                    return string.Empty;
            }
        }
        public static string GetParameterValueWithResolvedPlaceholders(Element element, string rawValue)
        {
            if (rawValue == null || string.IsNullOrEmpty(rawValue))
                return string.Empty;

            return ParameterPlaceholderSyntax.Resolve(rawValue, name =>
            {
                var applyingParam = GetParameterFromElementByName(element, name);
                return applyingParam != null
                    ? GetParameterValueAsString(applyingParam, element.Document)
                    : null;
            });
        }
        public static Dictionary<string, string>? ParseStringToDictionary(string value)
        {
            try
            {
                // Entries split on semicolon-space, and each one splits only at its first
                // comma-space. So A, 1; B, 2, 3 gives A=1 and B="2, 3", and an entry without
                // comma-space is dropped.
                return value
                    .Split(new string[] { "; " }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(entry => entry.Split(new string[] { ", " }, 2, StringSplitOptions.None))
                    .Where(parts => parts.Length == 2)
                    .ToDictionary(parts => parts[0], parts => parts[1]);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, "ParseStringToDictionary", SourceFilePath.SourcePath());
                return null;
            }
        }

        public static string? CreateStringFromDict(Dictionary<string, string>? dict)
        {
            if (dict == null)
            {
                return null;
            }

            // Semicolons and commas are stripped from keys and values so the text splits back
            // cleanly. A key a,b with value 1;2 becomes ab, 12, so keys that differ only by those
            // characters collide when parsed.
            return string.Join("; ", dict.Select(entry => $"{entry.Key.Replace(";", "").Replace(",", "")}, {entry.Value.Replace(";", "").Replace(",", "")}"));
        }
    }
}
