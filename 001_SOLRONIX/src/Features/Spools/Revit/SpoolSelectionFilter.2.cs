/*
 * Limits interactive picking to a fixed set of element ids, built from a list, an element set or a
 * hash set, and rejects every reference pick so only whole elements can be chosen.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.Spools.Revit;

public class SpoolSelectionFilter : ISelectionFilter
{
    private readonly List<ElementId> _allowedElements;

    /// <summary>
    /// The list is kept as passed, not copied, so later changes by the caller change what can be
    /// picked.
    /// </summary>
    public SpoolSelectionFilter(List<ElementId> allowedElements)
    {
        _allowedElements = allowedElements;
    }

    public SpoolSelectionFilter(ElementSet allowedElements)
    {
        _allowedElements = allowedElements
            .OfType<Element>()
            .Select(el => el.Id)
            .ToList();
    }

    public SpoolSelectionFilter(HashSet<ElementId> allowedElements)
    {
        _allowedElements = allowedElements.ToList();
    }

    public bool AllowElement(Element elem)
        => _allowedElements.Contains(elem.Id);

    public bool AllowReference(Reference reference, XYZ position)
        => false;
}
