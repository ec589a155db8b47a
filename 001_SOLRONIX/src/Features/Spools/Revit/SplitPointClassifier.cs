/*
 * Decides whether an element is a split-point fitting by comparing its family name, type name or
 * element name, ignoring case, with SPLIT-POINT; anything that is not a family instance is never a
 * split point.
 */
using Autodesk.Revit.DB;

namespace SOLRONIX.Features.Spools.Revit
{
    /// <summary>
    /// Classifies elements that split a spool into subspools. Only family instances whose family,
    /// type or element name is SPLIT-POINT fulfil this role; every other element remains an
    /// ordinary spool member.
    /// </summary>
    internal static class SplitPointClassifier
    {
        public static bool IsSplitPoint(Element element)
        {
            if (!(element is FamilyInstance instance))
                return false;

            // A missing type or family leaves the name null, and string.Equals then returns false
            // for that check.
            var familyName = instance.Symbol?.Family?.Name;
            var symbolName = instance.Symbol?.Name;
            return string.Equals(familyName, "SPLIT-POINT", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(symbolName, "SPLIT-POINT", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(element.Name, "SPLIT-POINT", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
