/*
 * Lets the user choose one root element in the active view and gathers the other elements visible
 * there that share its type or, for family instances, its family. Select first clears the previous
 * result. It then takes the root from an explicit id, from a single visible pre-selected element,
 * or from an interactive pick limited by ElementSelectionFilter. Next it reads the root's stored
 * mapping values and fills TypeSelection and FamilySelection. SelectionLevelChanged copies one of
 * these groups into the Revit selection, so it has nothing to apply until Select has set a root.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace SOLRONIX.Features.ElementEditor.Revit
{
    /// <summary>
    /// Selection filter for picking model elements.
    /// </summary>
    public class ElementSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Accepts family instances and MEP curves such as pipes and ducts, and rejects pipe
        /// insulation explicitly.
        /// </summary>
        public bool AllowElement(Element e)
        {
            return (e is FamilyInstance || e is MEPCurve) && !(e is PipeInsulation);
        }

        /// <summary>
        /// No sub-element reference is accepted, so the element check alone decides what can be
        /// picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

    /// <summary>
    /// Selection workflow helper that picks a root element and groups related elements by family and type.
    /// </summary>
    public class ElementSelector
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly Selection _selection;
        /// <summary>
        /// When true, Select reads ActiveGraphicalView instead of ActiveView, and
        /// SelectionLevelChanged never touches the Revit selection.
        /// </summary>
        private readonly bool _useGraphicalView;

        /// <summary>
        /// 0 when idle and 1 while PickObject runs; it is switched with Interlocked so a second
        /// Select cannot start another pick before the first one ends.
        /// </summary>
        private int _isPicking;

        /// <summary>
        /// Stored mapping values of the root; each Select replaces the dictionary with a new one
        /// rather than clearing it.
        /// </summary>
        public Dictionary<string, string> RootElementValues = new Dictionary<string, string>();
        public Element RootElement;
        /// <summary>
        /// Elements in the selection view that share the root's type id. Select assigns new lists,
        /// but Clear empties the current lists in place, so a list obtained from an earlier Select
        /// is emptied by the next one.
        /// </summary>
        public List<Element> TypeSelection = new List<Element>();
        /// <summary>
        /// Family instances in the view that belong to the root's family; this list stays empty
        /// when the root is an MEP curve.
        /// </summary>
        public List<Element> FamilySelection = new List<Element>();
        public ElementSelector(UIDocument uidoc, bool useGraphicalView = false)
        {
            _useGraphicalView = useGraphicalView;
            _uidoc = uidoc;
            _doc = _uidoc.Document;
            _selection = _uidoc.Selection;
        }

        /// <summary>
        /// Clears the current selection.
        /// </summary>
        public void Clear()
        {
            RootElement = null;
            RootElementValues = new Dictionary<string, string>();
            TypeSelection.Clear();
            FamilySelection.Clear();
        }

        /// <summary>
        /// Picks a root element and builds selection groups depending on the selection level.
        /// </summary>
        public void Select(SelectionLevel lvl, ElementId elid = null)
        {
            // Clearing first means every early return below leaves RootElement null and both
            // groups empty.
            Clear();

            try
            {
                View view = _useGraphicalView ? _uidoc.ActiveGraphicalView : _uidoc.ActiveView;
                if (view == null)
                {
                    Logger.Write("No active view is available. Nothing to process.", LogLevel.Warning, nameof(Select), "ElementSelector.cs");
                    return;
                }

                // Only elements the view shows may become the root, both for an explicit id and
                // for a pre-selection.
                HashSet<ElementId> visibleElementIds = GetVisibleElementIds(view);
                if (visibleElementIds.Count == 0)
                {
                    Logger.Write("No visible model elements found in the active view.", LogLevel.Info, nameof(Select), "ElementSelector.cs");
                    return;
                }

                if (elid == null || elid == ElementId.InvalidElementId)
                {
                    ICollection<ElementId> selectedIds = _selection.GetElementIds();
                    // A pre-selection is used only when exactly one element is selected and it is
                    // visible; several selected elements, or one hidden from the view, fall
                    // through to an interactive pick. The pre-selected element is not checked
                    // against ElementSelectionFilter.
                    if (selectedIds != null && selectedIds.Count == 1 && visibleElementIds.Contains(selectedIds.First()))
                    {
                        ElementId selectedId = selectedIds.First();
                        RootElement = _doc.GetElement(selectedId);
                    }
                    else
                    {
                        // CompareExchange sets the flag to 1 only if it was 0; getting 1 back
                        // means a pick is already running, so this call returns without picking.
                        if (Interlocked.CompareExchange(ref _isPicking, 1, 0) == 1)
                        {
                            Logger.Write("A pick operation is already in progress.", LogLevel.Warning, nameof(Select), "ElementSelector.cs");
                            return;
                        }

                        try
                        {
                            Logger.Write("Starting PickObject for model element.", LogLevel.Debug, nameof(Select), "ElementSelector.cs");
                            // Blocks until the user picks an element that ElementSelectionFilter
                            // allows or cancels; the prompt text comes from the localization
                            // service.
                            Reference pickRef = _selection.PickObject(ObjectType.Element, new ElementSelectionFilter(), SOLRONIX.Infrastructure.Localization.LocalizationService.GetString("Selection_PickModelElement"));
                            RootElement = _doc.GetElement(pickRef);
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            Logger.Write("Pick operation canceled by user.", LogLevel.Info, nameof(Select), "ElementSelector.cs");
                            return;
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException e)
                        {
                            Logger.Write(e, LogLevel.Error, nameof(Select), "ElementSelector.cs");
                            return;
                        }
                        finally
                        {
                            // Runs after success, cancel and error alike, so the guard never stays
                            // set after a pick.
                            Interlocked.Exchange(ref _isPicking, 0);
                            Logger.Write("PickObject guard released.", LogLevel.Debug, nameof(Select), "ElementSelector.cs");
                        }
                    }
                }
                else
                {
                    // An explicit id outside the visible set is ignored rather than selected.
                    if (!visibleElementIds.Contains(elid))
                    {
                        Logger.Write("Requested element is not visible in the active view.", LogLevel.Info, nameof(Select), "ElementSelector.cs");
                        return;
                    }

                    RootElement = _doc.GetElement(elid);
                }

                // Also covers an id that no longer resolves to an element in the document.
                if (RootElement == null)
                {
                    Logger.Write("RootElement is null. Nothing to process.", LogLevel.Debug, nameof(Select), "ElementSelector.cs");
                    return;
                }

                // Loaded before the groups, so RootElementValues already reflects the root if
                // collecting the groups later throws.
                RootElementValues = DocumentDataStore.GetEffectiveElementMapping(RootElement);

                if (RootElement is FamilyInstance fi)
                {
                    ElementId sameTypeId = fi.Symbol.Id;
                    Family family = fi.Symbol.Family;

                    // Both collectors are limited to view.Id, so the groups hold only instances
                    // visible in this view; family membership is compared by family id and type
                    // membership by type id. Example: one family with two fitting types, three
                    // visible instances of the root's type and two of the other, gives a
                    // TypeSelection of three and a FamilySelection of five.
                    FamilySelection = new FilteredElementCollector(_doc, view.Id)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(e => e.Symbol.Family.Id == family.Id)
                        .Cast<Element>()
                        .ToList();

                    TypeSelection = new FilteredElementCollector(_doc, view.Id)
                        .OfClass(typeof(FamilyInstance))
                        .Where(e => e.GetTypeId() == sameTypeId)
                        .ToList();
                }
                else if (RootElement is MEPCurve piping)
                {
                    // MEP curves are grouped by type only; FamilySelection keeps the empty list
                    // left by Clear.
                    ElementId sameTypeId = piping.GetTypeId();

                    TypeSelection = new FilteredElementCollector(_doc, view.Id)
                        .OfClass(typeof(MEPCurve))
                        .Where(e => e.GetTypeId() == sameTypeId)
                        .ToList();
                }

                // Applies the requested level to the Revit selection at once; with the graphical
                // view option this does nothing.
                SelectionLevelChanged(lvl);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and leaves whatever state had been set up to that
                // point.
                Logger.Write(ex, LogLevel.Error, nameof(Select), "ElementSelector.cs");
            }
        }
        /// <summary>
        /// Returns the ids of all non-type elements the view's collector yields; on failure it logs
        /// and returns an empty set, which makes Select stop.
        /// </summary>
        private HashSet<ElementId> GetVisibleElementIds(View view)
        {
            try
            {
                return new HashSet<ElementId>(
                   new FilteredElementCollector(_doc, view.Id)
                   .WhereElementIsNotElementType()
                   .ToElementIds());
            }
            catch (Exception ex)
            {
                Logger.WriteException(
                    operation: "Collect visible elements of the active view",
                    exception: ex,
                    level: LogLevel.Error,
                    method: nameof(GetVisibleElementIds),
                    file: "ElementSelector.cs");

                return new HashSet<ElementId>();
            }
        }
        /// <summary>
        /// Updates the Revit selection based on the selected level.
        /// </summary>
        public void SelectionLevelChanged(SelectionLevel lvl)
        {
            if (_useGraphicalView)
            {
                return;
            }

            // With no root, for example after a cancelled pick, the Revit selection is left as it
            // was.
            if (_uidoc != null && RootElement != null)
            {
                // Pipes and ducts have no family group here, so the Family level falls back to
                // their type group. Example: if the root is a pipe of type A, Family selects every
                // visible pipe of type A.
                if (lvl == SelectionLevel.Family && RootElement is MEPCurve)
                {
                    _selection.SetElementIds(TypeSelection.Select(e => e.Id).ToList());
                    return;
                }

                // For a root that is neither a family instance nor an MEP curve, both groups are
                // empty, so Family or Type clears the Revit selection; None matches no branch and
                // changes nothing.
                if (lvl == SelectionLevel.Family)
                {
                    _selection.SetElementIds(FamilySelection.Select(e => e.Id).ToList());
                }
                else if (lvl == SelectionLevel.Type)
                {
                    _selection.SetElementIds(TypeSelection.Select(e => e.Id).ToList());
                }
                else if (lvl == SelectionLevel.Element)
                {
                    _selection.SetElementIds(new List<ElementId> { RootElement.Id });
                }
            }
        }

        /// <summary>
        /// Selection granularity options.
        /// </summary>
        public enum SelectionLevel
        {
            /// <summary>
            /// None is the default value and applies no selection.
            /// </summary>
            None = 0,
            Family = 1,
            Type = 2,
            Element = 3
        }
    }
}
