/*
 * Finds a part type name for an element by trying the element itself, then its type, then the
 * family of that type. It returns the enum name of the first valid value found, or null if none is
 * found.
 */
using Autodesk.Revit.DB;

namespace SOLRONIX.Features.ElementEditor.Revit
{
    internal static class ElementPartTypeReader
    {
        /// <summary>
        /// Two integer parameters are tried in this order on each element.
        /// </summary>
        private const BuiltInParameter PrimaryPartTypeParameter = (BuiltInParameter)(-1115958);
        private const BuiltInParameter FallbackPartTypeParameter = (BuiltInParameter)(-1114206);

        public static string GetPartTypeName(Element element)
        {
            var value = ReadPartType(element);
            if (value.HasValue)
                return value.Value.ToString();

            var type = element?.Document?.GetElement(element.GetTypeId()) as ElementType;
            value = ReadPartType(type);
            if (value.HasValue)
                return value.Value.ToString();

            var family = (type as FamilySymbol)?.Family;
            value = ReadPartType(family);
            return value?.ToString();
        }

        private static PartType? ReadPartType(Element element)
        {
            if (element?.IsValidObject != true)
                return null;

            var parameter = element.get_Parameter(PrimaryPartTypeParameter)
                ?? element.get_Parameter(FallbackPartTypeParameter);
            if (parameter?.StorageType != StorageType.Integer)
                return null;

            int raw = parameter.AsInteger();
            // Values outside the PartType enum count as missing, so the search moves on to the
            // next source.
            return System.Enum.IsDefined(typeof(PartType), raw) ? (PartType)raw : (PartType?)null;
        }
    }
}
