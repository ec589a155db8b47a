/*
 * Configures a freshly created 3D view. ApplyDefaults hides any Revit link types that are still
 * visible and hides every non-tag model category. It then shows again only the categories in
 * WorkingViewCategories.ModelCategoryIds, applies the display style and sets the phase filter to
 * none. Category changes go through SetCategoryVisibility, which only touches a category whose
 * state differs from the one requested and calls WorkingViewVisibilityCache.Invalidate after each
 * change; HideRvtLinks does the same after hiding links. Every step modifies the view, so it must
 * already be in the document with a transaction open.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews.Caching;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews
{
    internal static class WorkingViewAppearance
    {
        /// <summary>
        /// Hiding all model categories before showing the listed ones makes the result independent
        /// of what the view showed before. Swapping the two loops would end with every model
        /// category hidden.
        /// </summary>
        public static void ApplyDefaults(View3D newView3D)
        {
            Document doc = newView3D.Document;

            Logger.Write("Hiding all linked documents", LogLevel.Debug);
            HideRvtLinks(newView3D);

            // Alle Modelkategorien ausblenden
            Logger.Write("Hiding all model categories", LogLevel.Debug);
            Categories categories = doc.Settings.Categories;
            List<Category> modelCategories = categories
                .Cast<Category>()
                .Where(cat => cat.CategoryType == CategoryType.Model && !cat.IsTagCategory)
                .ToList();

            foreach (Category cat in modelCategories)
            {
                if (cat != null)
                {
                    SetCategoryVisibility(newView3D, cat, false);
                }
            }

            // Relevante Kategorien einzeln wieder einblenden
            Logger.Write("Showing only relevant model categories", LogLevel.Debug);
            foreach (ElementId catId in WorkingViewCategories.ModelCategoryIds)
            {
                // GetCategory returns null for an id the document lacks, so a missing category is
                // skipped instead of failing.
                Category cat = Category.GetCategory(doc, catId);
                if (cat != null)
                {
                    SetCategoryVisibility(newView3D, cat, true);
                }
            }

            // Stil anwenden
            Logger.Write("Setting view style", LogLevel.Debug);
            ApplyStyle(newView3D);

            // Phasen-Filter auf "None" setzen
            Logger.Write("Setting phase filter to 'None'", LogLevel.Debug);
            // Setting an invalid element id is how the phase filter becomes none. The read-only
            // check skips the write when the parameter can't be changed.
            Parameter phaseFilterParam = newView3D.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
            if (phaseFilterParam != null && !phaseFilterParam.IsReadOnly)
            {
                phaseFilterParam.Set(ElementId.InvalidElementId);
            }
        }

        /// <summary>
        /// All settings share one try, so the first one that throws stops the ones after it. The
        /// failure is only logged, and the partly styled view is kept.
        /// </summary>
        private static void ApplyStyle(View view)
        {
            try
            {
                if (view != null)
                {
                    OverrideGraphicSettings overrides = new OverrideGraphicSettings();
                    // The value 50 sits in the 0–100 transparency range. It applies to the whole
                    // pipe insulation category, so pipes inside insulation remain visible.
                    overrides.SetSurfaceTransparency(50);
                    view.SetCategoryOverrides(
                        new ElementId(BuiltInCategory.OST_PipeInsulations),
                        overrides);

                    view.ArePointCloudsHidden = true;
                    view.AreAnalyticalModelCategoriesHidden = true;
                    view.AreCoordinationModelHandlesHidden = true;
                    SetAnnotationCategoryVisibility(view);
                    view.AreImportCategoriesHidden = true;
                    view.DetailLevel = ViewDetailLevel.Fine;
                    view.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, "ApplyStyle");
            }
        }

        private static void SetAnnotationCategoryVisibility(View view)
        {
            // Annotations are switched on as a group first so the per-category choices below take
            // effect. Every annotation category is then hidden except the section box.
            view.AreAnnotationCategoriesHidden = false;

            ElementId showAlwaysCat = new ElementId(BuiltInCategory.OST_SectionBox);

            List<Category> annotationCategories = view.Document.Settings.Categories.Cast<Category>()
                .Where(category => category.CategoryType == CategoryType.Annotation)
                .ToList();

            foreach (var category in annotationCategories)
            {
                // For example, the section box category gets true here, while a tag category gets
                // false and is hidden.
                bool shouldBeVisible = category.Id == showAlwaysCat;

                SetCategoryVisibility(view, category, shouldBeVisible);
            }
        }

        private static void HideRvtLinks(View view)
        {
            Document doc = view.Document;
            // The collected ids are RevitLinkType elements of the link category.
            ICollection<ElementId> revitLinkIds = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_RvtLinks)
                .OfClass(typeof(RevitLinkType))
                .ToElementIds();

            if (!revitLinkIds.Any())
            {
                Logger.Write("No Revit links found in the model.", LogLevel.Debug);
                return;
            }

            // Only links that are still visible are passed on, so the cache is invalidated only
            // when something actually changes.
            ICollection<ElementId> visibleRvtLinkIds = revitLinkIds
                .Where(id => !doc.GetElement(id).IsHidden(view))
                .ToList();

            if (!visibleRvtLinkIds.Any())
            {
                Logger.Write("All Revit links are already hidden.", LogLevel.Debug);
                return;
            }

            view.HideElements(visibleRvtLinkIds);
            WorkingViewVisibilityCache.Invalidate(doc);

            Logger.Write($"{visibleRvtLinkIds.Count} Revit links hidden.", LogLevel.Debug);
        }

        private static void SetCategoryVisibility(View view, Category cat, bool isVisible)
        {
            try
            {
                // GetCategoryHidden equal to isVisible means the current state is the opposite of
                // the requested one. For example, requesting visible (true) on a hidden (true)
                // category triggers the change. Matching states and categories that can't be
                // hidden are left alone.
                if (view.CanCategoryBeHidden(cat.Id) &&
                    view.GetCategoryHidden(cat.Id) == isVisible)
                {
                    view.SetCategoryHidden(cat.Id, !isVisible);
                    WorkingViewVisibilityCache.Invalidate(view.Document);
                }
            }
            catch (Exception ex)
            {
                // A failure on one category is logged, and the caller's loop continues with the
                // next category.
                Logger.Write(ex, LogLevel.Error);
            }
        }
    }
}
