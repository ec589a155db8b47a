/*
 * Converts between element ids and long integers through ElementId.IntegerValue; a null element,
 * category or parameter maps to 0.
 */
using Autodesk.Revit.DB;

namespace SOLRONIX.Revit.Compatibility
{
    internal static class RevitCompatibility
    {
        internal static long GetElementId(Element el)
        {
            return el?.Id.IntegerValue ?? 0;
        }

        internal static long GetElementId(Category cat)
        {
            return cat?.Id.IntegerValue ?? 0;
        }

        internal static long GetElementId(Parameter p)
        {
            return p?.Id.IntegerValue ?? 0;
        }

        internal static ElementId CreateElementId(long value)
        {
            // The long is cast to int because the constructor called here takes an int.
            return new ElementId((int)value);
        }
    }
}
