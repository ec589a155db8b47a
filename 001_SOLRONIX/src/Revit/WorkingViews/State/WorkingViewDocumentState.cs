/*
 * Holds the in-memory session data for one Revit model. This covers the working view id, the
 * cached visible elements, the overrides cache, the selection snapshot of highlighted and hidden
 * elements, the per-element check colours, the elements with deviating connectors and the solid
 * fill pattern used for check colouring. Each cache carries its own view id, so the view that
 * filled it can be told apart from the current working view. The collections are created once and
 * only their contents change; nothing in this class writes to the model.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SOLRONIX.Revit.WorkingViews.State
{
    /// <summary>
    /// Stores runtime state for one Revit document.
    /// </summary>
    internal class WorkingViewDocumentState
    {
        /// <summary>
        /// Document for which the state belongs.
        /// </summary>
        public Document Document { get; private set; }

        // persistent maaping in DataStorages, this class is not persistent maapingsrelated

        /// <summary>
        /// Indicates whether the cached visible elements can be reused.
        /// </summary>
        public bool VisibleElementsCacheValid { get; set; }

        /// <summary>
        /// Id of the active working view.
        /// </summary>
        public ElementId WorkingViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Elements that are visible in the active working view.
        /// </summary>
        public HashSet<ElementId> VisibleElements { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Id of the view that is stored in <see cref="VisibleElements"/>.
        /// A view switch continues to use the cached visible set but must refresh any
        /// selection visibility overrides owned by the previous view.
        /// </summary>
        public ElementId VisibleElementsViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Session cache for Revit element overrides in the active working view.
        /// Revit's GetElementOverrides call is comparatively expensive; frequent
        /// selection changes can reuse this in-memory copy instead.
        /// </summary>
        public Dictionary<ElementId, OverrideGraphicSettings> ElementOverrides { get; }
            = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>
        /// Id of the view that owns <see cref="ElementOverrides"/>.
        /// </summary>
        public ElementId ElementOverridesViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Elements that have overridden graphics in the most recent selection state
        /// </summary>
        public HashSet<ElementId> HighlightedElements { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Elements whose visibility is overridden as hidden in the most recent selection state.
        /// </summary>
        public HashSet<ElementId> HiddenElements { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Id of the view that owns the selection visualization snapshot. These override
        /// values are a single state: UNHIDE is both selected+visible and NOT highlighted+hidden.
        /// </summary>
        public ElementId SelectionVisualStateViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Id of the view that owns <see cref="ParsingVisualStates"/>.
        /// A parsing pass needs at most one solid-fill override read per element and can reuse
        /// that value for selection changes in the same working view.
        /// </summary>
        public ElementId ParsingVisualStateViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Surface color and foreground pattern written by the parsing check, keyed by element.
        /// </summary>
        public Dictionary<ElementId, ParsingVisualState> ParsingVisualStates { get; }
            = new Dictionary<ElementId, ParsingVisualState>();

        /// <summary>
        /// Solid fill pattern used to color elements with errors / warnings/ okay
        /// </summary>
        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Elements that are deviate from its system connector position
        /// </summary>
        public HashSet<ElementId> DeviatingElements { get; } = new HashSet<ElementId>();

        /// <summary>
        /// Constructor of document state
        /// </summary>
        /// <param name="doc"></param>
        public WorkingViewDocumentState(Document doc)
        {
            // A null document leaves Document null and the pattern id invalid, while all
            // collections still exist and are empty.
            if (doc != null)
            {
                Document = doc;

                // find solid foreground fill pattens
                var fillpattern = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(x => x.GetFillPattern().IsSolidFill);

                // The first solid fill pattern the collector returns is used, and the lookup runs
                // once, when the state is created. With no solid pattern in the model, the id
                // stays InvalidElementId, and the check pass writes that value as its pattern.
                SurfaceForegroundPatternId = fillpattern?.Id ?? ElementId.InvalidElementId;
            }
        }
    }
}
