/*
 * Bundles the values to write, the root element, the elements they apply to and the mapping scope
 * into one object. The properties are get-only, but the dictionary and the list are kept as passed
 * in, not copied.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Persistence.Models;
using System.Collections.Generic;

namespace SOLRONIX.Features.ElementEditor.Models;

/// <summary>
/// Immutable snapshot of element mapping values to be written.
/// </summary>
internal sealed class ElementMappingWriteRequest
{
    public ElementMappingWriteRequest(
        Dictionary<string, string> values,
        Element rootElement,
        List<Element> affectedElements,
        MappingScope scope)
    {
        Values = values;
        RootElement = rootElement;
        AffectedElements = affectedElements;
        Scope = scope;
    }

    public Dictionary<string, string> Values { get; }

    public Element RootElement { get; }

    public List<Element> AffectedElements { get; }

    public MappingScope Scope { get; }
}
