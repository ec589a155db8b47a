/*
 * Builds a fresh array of editor attributes, one for each supplementary attribute definition in
 * the catalog, copying its name, description and component type.
 */
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models.Attributes;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class SupplementaryAttributeFactory
    {
        internal static SupplementaryAttribute[] CreateEditorAttributes() => ComponentCatalog.SupplementaryAttributes
            .Select(definition => new SupplementaryAttribute(definition.Name, definition.Description, definition.ComponentType))
            .ToArray();
    }
}
