/*
 * Revit-version-neutral element id values: ids are handled as long values (ElementId.Value in
 * Revit 2024) and turned back into ElementId where the API needs one.
 */
using Autodesk.Revit.DB;

namespace telretia.Core.Helper.Revit
{
    internal static class ElementIdExtensions
    {
        /// <summary>The value of InvalidElementId.</summary>
        internal const long InvalidElementIdValue = -1;

        /// <summary>The id value; a null id gives the invalid value.</summary>
        internal static long ToLongValue(this ElementId id) => id?.Value ?? InvalidElementIdValue;

        /// <summary>The ElementId for a stored id value.</summary>
        internal static ElementId ToElementIdValue(this long value) => new ElementId(value);

        /// <summary>The element id value of a built-in parameter (negative in Revit).</summary>
        internal static long ToElementIdValue(this BuiltInParameter parameter) => new ElementId(parameter).Value;

        internal static bool IsInvalidElementIdValue(this long value) => value == InvalidElementIdValue;

        internal static long GetInvalidElementIdValue() => InvalidElementIdValue;
    }
}
