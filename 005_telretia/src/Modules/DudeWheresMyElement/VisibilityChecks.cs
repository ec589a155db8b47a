/*
 * Runs an ordered set of checks, each taking an element and a view and returning a
 * DiagnosticResult, to explain why the element may not show in that view. Every check first
 * decides whether it applies and returns Skip if it does not. Otherwise it returns Pass, a Fail
 * carrying a localized message and a remedy, or a Hint when the code cannot decide. All text comes
 * from i18n keys prefixed with "Dude_". Crop, view range and view depth are delegated to a
 * SpatialVisibilityChecks instance; the other checks keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DudeWheresMyElement
{
    internal static class VisibilityChecks
    {
        /// <summary>
        /// Each call builds a new array, and the checks appear in it in the order listed here.
        /// </summary>
        internal static IReadOnlyList<VisibilityCheck> Create()
        {
            // One instance serves all three spatial checks in this list.
            var spatial = new SpatialVisibilityChecks();
            return new[]
            {
                new VisibilityCheck("Owner", CheckOwner),
                new VisibilityCheck("Category", CheckCategory),
                new VisibilityCheck("Hidden", CheckHidden),
                new VisibilityCheck("Temporary", CheckTemporary),
                new VisibilityCheck("Filters", CheckFilters),
                new VisibilityCheck("Workset", CheckWorkset),
                new VisibilityCheck("Phase", CheckPhase),
                new VisibilityCheck("SectionBox", CheckSectionBox),
                new VisibilityCheck("Crop", spatial.CheckCrop),
                new VisibilityCheck("ViewRange", spatial.CheckViewRange),
                new VisibilityCheck("ViewDepth", spatial.CheckViewDepth),
                new VisibilityCheck("Link", CheckLink),
                new VisibilityCheck("Schedule", CheckSchedule),
            };
        }

        /// <summary>
        /// The key is prefixed before lookup, so "NoObstacle" is read as "Dude_NoObstacle", and the
        /// args are formatted into that text.
        /// </summary>
        private static DiagnosticResult Result(DiagnosticState state, string key, params object[] args)
        {
            return new DiagnosticResult(state, i18n.GetString("Dude_" + key, args));
        }

        private static DiagnosticResult Pass()
        {
            return Result(DiagnosticState.Pass, "NoObstacle");
        }

        private static DiagnosticResult Skip()
        {
            return Result(DiagnosticState.NotApplicable, "NotApplicable");
        }

        /// <summary>
        /// Only the message receives the args; the remedy text is looked up without arguments.
        /// </summary>
        private static DiagnosticResult Fail(string key, string remedy, params object[] args)
        {
            return new DiagnosticResult(DiagnosticState.Fail, i18n.GetString("Dude_" + key, args), i18n.GetString("Dude_" + remedy));
        }

        private static DiagnosticResult CheckOwner(Element element, View view)
        {
            // Elements that are not view-specific have no owner view, so ownership cannot block
            // them.
            if (!element.ViewSpecific)
            {
                return Skip();
            }

            // If the owner view cannot be resolved to an element, its numeric id is shown instead
            // of a name.
            return element.OwnerViewId == view.Id
                ? Pass()
                : Fail("OtherView", "OwnerFix", element.Document.GetElement(element.OwnerViewId)?.Name ?? element.OwnerViewId.ToLongValue().ToString());
        }

        private static DiagnosticResult CheckCategory(Element element, View view)
        {
            if (view is ViewSchedule || !view.AreGraphicsOverridesAllowed() || element.Category == null)
            {
                return Skip();
            }

            var hidden = new List<string>();
            // Walks from the element's category up through its parents, so a hidden parent also
            // hides a subcategory; if both are hidden, both names are listed, subcategory first.
            for (var category = element.Category; category != null; category = category.Parent)
            {
                // CanCategoryBeHidden is tested first so that GetCategoryHidden is only asked
                // about categories the view can hide.
                if (view.CanCategoryBeHidden(category.Id) && view.GetCategoryHidden(category.Id))
                {
                    hidden.Add(category.Name);
                }
            }

            // The view-wide switches that hide all model or all annotation categories add one
            // generic label to the list.
            var grouped = (element.Category.CategoryType == CategoryType.Model && view.AreModelCategoriesHidden)
                          || (element.Category.CategoryType == CategoryType.Annotation && view.AreAnnotationCategoriesHidden);
            if (grouped)
            {
                hidden.Add(i18n.GetString("Dude_CategoryGroup"));
            }

            return hidden.Count == 0 ? Pass() : Fail("CategoryHidden", "CategoryFix", string.Join(", ", hidden));
        }

        private static DiagnosticResult CheckHidden(Element element, View view)
        {
            if (view is ViewSchedule || !view.AreGraphicsOverridesAllowed())
            {
                return Skip();
            }

            return element.IsHidden(view)
                ? Fail("ElementHidden", "HiddenFix")
                : Pass();
        }

        private static DiagnosticResult CheckTemporary(Element element, View view)
        {
            // With no temporary hide/isolate active, this mode cannot hide anything.
            if (view is ViewSchedule || !view.IsTemporaryHideIsolateActive())
            {
                return Skip();
            }

            return view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, element.Id)
                ? Pass()
                : Fail("TemporaryHidden", "TemporaryFix");
        }

        private static DiagnosticResult CheckFilters(Element element, View view)
        {
            if (view is ViewSchedule || !view.AreGraphicsOverridesAllowed())
            {
                return Skip();
            }

            var hiding = new List<string>();
            foreach (var id in view.GetFilters())
            {
                // Only enabled filters whose visibility is turned off can hide the element; every
                // other filter is skipped.
                if (!view.GetIsFilterEnabled(id) || view.GetFilterVisibility(id))
                {
                    continue;
                }

                var filter = element.Document.GetElement(id) as FilterElement;
                bool passes;
                if (filter is ParameterFilterElement parameterFilter)
                {
                    // A rule-based filter matches only if it lists the element's category and the
                    // element passes its rule filter; a null rule filter means the category alone
                    // decides.
                    passes = element.Category != null && parameterFilter.GetCategories().Contains(element.Category.Id);
                    if (passes)
                    {
                        // The element filter is disposed at the end of each loop pass.
                        using var elementFilter = parameterFilter.GetElementFilter();
                        passes = elementFilter == null || elementFilter.PassesFilter(element);
                    }
                }
                else if (filter is SelectionFilterElement selectionFilter)
                {
                    passes = selectionFilter.GetElementIds().Contains(element.Id);
                }
                else
                {
                    // Any other filter type ends the whole check with a Hint, even if earlier
                    // filters already matched.
                    return Result(DiagnosticState.Hint, "FilterUnknown");
                }

                if (passes)
                {
                    hiding.Add(filter.Name);
                }
            }

            return hiding.Count == 0
                ? Pass()
                : Fail("FilterHidden", "FilterFix", string.Join(", ", hiding));
        }

        private static DiagnosticResult CheckWorkset(Element element, View view)
        {
            var document = element.Document;
            if (!document.IsWorkshared || view is ViewSchedule || !view.AreGraphicsOverridesAllowed())
            {
                return Skip();
            }

            // Only user worksets are judged; any other kind, or an unresolved workset, skips the
            // check.
            var workset = document.GetWorksetTable().GetWorkset(element.WorksetId);
            if (workset == null || workset.Kind != WorksetKind.UserWorkset)
            {
                return Skip();
            }

            // A closed workset is reported before the view's own workset setting is read.
            if (!workset.IsOpen)
            {
                return Fail("WorksetClosed", "WorksetOpenFix", workset.Name);
            }

            var visibility = view.GetWorksetVisibility(workset.Id);
            var visible = visibility == WorksetVisibility.Visible;
            // UseGlobalSetting defers to the document's default workset visibility, so the view
            // alone does not decide.
            if (visibility == WorksetVisibility.UseGlobalSetting)
            {
                using var settings = WorksetDefaultVisibilitySettings.GetWorksetDefaultVisibilitySettings(document);
                visible = settings.IsWorksetVisible(workset.Id);
            }

            return visible
                ? Pass()
                : Fail("WorksetHidden", "WorksetFix", workset.Name);
        }

        private static DiagnosticResult CheckPhase(Element element, View view)
        {
            if (!element.HasPhases())
            {
                return Skip();
            }

            // An invalid filter id is treated as no phase filter, which hides nothing, so only
            // the element's existence in the view's phase is tested.
            var filterId = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)?.AsElementId();
            if (filterId == ElementId.InvalidElementId)
            {
                var viewPhaseId = view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
                var viewStatus = viewPhaseId == null || viewPhaseId == ElementId.InvalidElementId
                    ? ElementOnPhaseStatus.None
                    : element.GetPhaseStatus(viewPhaseId);
                return viewStatus == ElementOnPhaseStatus.Past || viewStatus == ElementOnPhaseStatus.Future
                    ? Fail("PhaseOutside", "PhaseFix", element.Document.GetElement(viewPhaseId)?.Name)
                    : Pass();
            }

            // A null parameter or an id that is not a PhaseFilter leaves the outcome unknown, so a
            // Hint is returned.
            if (filterId == null || !(element.Document.GetElement(filterId) is PhaseFilter filter))
            {
                return Result(DiagnosticState.Hint, "PhaseUnknown");
            }

            var phaseId = view.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId();
            if (phaseId == null || phaseId == ElementId.InvalidElementId)
            {
                return Result(DiagnosticState.Hint, "PhaseUnknown");
            }

            // None means the element has no status on the view's phase, so this check does not
            // apply.
            var status = element.GetPhaseStatus(phaseId);
            if (status == ElementOnPhaseStatus.None)
            {
                return Skip();
            }

            if (status == ElementOnPhaseStatus.Past || status == ElementOnPhaseStatus.Future)
            {
                // Past or Future means the element does not exist in the view's phase at all; the
                // phase name may be null if the id does not resolve.
                return Fail("PhaseOutside", "PhaseFix", element.Document.GetElement(phaseId)?.Name);
            }

            // The element does exist in the phase, so the phase filter's presentation for that
            // status decides.
            return filter.GetPhaseStatusPresentation(status) == PhaseStatusPresentation.NotPresented
                ? Fail("PhaseHidden", "PhaseFix", filter.Name)
                : Pass();
        }

        private static DiagnosticResult CheckSectionBox(Element element, View view)
        {
            if (!(view is View3D view3D) || !view3D.IsSectionBoxActive)
            {
                return Skip();
            }

            // Passing null returns the element's model bounding box rather than one tied to a
            // view.
            using var bounds = element.get_BoundingBox(null);
            if (bounds == null)
            {
                return Result(DiagnosticState.Hint, "NoBounds");
            }

            // Each corner is moved into model space by the bounds transform and then into the
            // section box's own frame by its inverse transform. In that frame the box is
            // axis-aligned, so its Min and Max can be compared directly.
            using var section = view3D.GetSectionBox();
            var inverse = section.Transform.Inverse;
            var points = new List<XYZ>();
            for (var x = 0; x < 2; x++)
            {
                for (var y = 0; y < 2; y++)
                {
                    for (var z = 0; z < 2; z++)
                    {
                        var point = new XYZ(x == 0 ? bounds.Min.X : bounds.Max.X,
                                            y == 0 ? bounds.Min.Y : bounds.Max.Y,
                                            z == 0 ? bounds.Min.Z : bounds.Max.Z);
                        points.Add(inverse.OfPoint(bounds.Transform.OfPoint(point)));
                    }
                }
            }

            var tolerance = 1e-6;
            // The element is outside when all eight corners lie beyond the same face. Example:
            // section X from 0 to 10 and corner X values from 12 to 15 give a minimum of 12 > 10,
            // so it is outside.
            var outside = points.Max(p => p.X) < section.Min.X - tolerance
                          || points.Min(p => p.X) > section.Max.X + tolerance
                          || points.Max(p => p.Y) < section.Min.Y - tolerance
                          || points.Min(p => p.Y) > section.Max.Y + tolerance
                          || points.Max(p => p.Z) < section.Min.Z - tolerance
                          || points.Min(p => p.Z) > section.Max.Z + tolerance;
            if (outside)
            {
                return Fail("OutsideSection", "SectionFix");
            }

            // If every corner lies within the box, the check passes. Otherwise the box cuts the
            // element and only a Hint is given.
            var inside = points.All(p => p.X >= section.Min.X - tolerance && p.X <= section.Max.X + tolerance
                                      && p.Y >= section.Min.Y - tolerance && p.Y <= section.Max.Y + tolerance
                                      && p.Z >= section.Min.Z - tolerance && p.Z <= section.Max.Z + tolerance);
            return inside ? Pass() : Result(DiagnosticState.Hint, "SectionOverlap");
        }

        private static DiagnosticResult CheckLink(Element element, View view)
        {
            if (!(element is RevitLinkInstance link))
            {
                return Skip();
            }

            // Only a link instance is checked; it fails when its link type is not loaded.
            return RevitLinkType.IsLoaded(element.Document, link.GetTypeId())
                ? Pass()
                : Fail("LinkUnloaded", "LinkFix");
        }

        private static DiagnosticResult CheckSchedule(Element element, View view)
        {
            if (!(view is ViewSchedule schedule))
            {
                return Skip();
            }

            var definition = schedule.Definition;
            var categoryId = definition.CategoryId;
            // An invalid CategoryId accepts any category, so a mismatch is only reported for a
            // schedule bound to one category.
            if (categoryId != ElementId.InvalidElementId && element.Category?.Id != categoryId)
            {
                return Fail("ScheduleCategory", "ScheduleCategoryFix");
            }

            // A non-itemized schedule groups rows, so a single element may not get its own row.
            if (!definition.IsItemized)
            {
                return Result(DiagnosticState.Hint, "ScheduleGrouped");
            }

            // This check never passes: a schedule may still drop the element through its filters
            // or other settings, so it ends with a Hint either way.
            return definition.GetFilterCount() > 0
                ? Result(DiagnosticState.Hint, "ScheduleFilters")
                : Result(DiagnosticState.Hint, "ScheduleLimited");
        }
    }
}
