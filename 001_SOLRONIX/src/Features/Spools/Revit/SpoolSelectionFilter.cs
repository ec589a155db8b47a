/*
 * Restricts an interactive Revit pick to a fixed set of element ids captured at construction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;

namespace SOLRONIX.Features.Spools.Revit
{
    /// <summary>
    /// Represents a selection filter for spool elements.
    /// </summary>
    public class SpoolSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// HashSet is used instead of List<ElementId> because .Contains(ElementId) on List
        /// iterates over all elements with Equals(), while HashSet uses hash lookup (practically O(1)).
        /// For large spool models with many elements and moving the mouse over the model view this
        /// AllowElement() method is called often.
        /// </summary>
        private readonly HashSet<ElementId> _spoolElementIds;

        /// <summary>
        /// Initializes a new instance of the SpoolSelectionFilter class.
        /// </summary>
        /// <param name="spoolElementIds">The collection of spool element IDs to filter.</param>
        public SpoolSelectionFilter(IEnumerable<ElementId> spoolElementIds)
        {
            // The ids are copied into a private set, so later changes to the caller's collection
            // do not affect the filter, and duplicates collapse.
            _spoolElementIds = new HashSet<ElementId>(spoolElementIds);
        }

        /// <summary>
        /// Determines whether the specified Autodesk.Revit element should be allowed.
        /// </summary>
        /// <param name="elem">The Autodesk.Revit element to check.</param>
        /// <returns>True if the element is allowed, false otherwise.</returns>
        public bool AllowElement(Element elem)
        {
            // Only the element id decides, so any element whose id is in the set passes.
            return _spoolElementIds.Contains(elem.Id);
        }

        /// <summary>
        /// Determines whether the specified reference should be allowed.
        /// </summary>
        /// <param name="reference">The reference to check.</param>
        /// <param name="position">The position of the reference.</param>
        /// <returns>Always true.</returns>
        public bool AllowReference(Reference reference, XYZ position)
        {
            // References are not restricted, so filtering rests entirely on AllowElement.
            return true;
        }
    }
}
