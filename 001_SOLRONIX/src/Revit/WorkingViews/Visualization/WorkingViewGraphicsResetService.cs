/*
 * Removes colour and graphic overrides from every non-type element the working view shows, then
 * clears the matching session caches. ResetColors sets only the surface foreground pattern and
 * colour back to the values of a new OverrideGraphicSettings and leaves the other override fields
 * alone. Reset replaces each element's whole override with an empty one. Both call
 * SetElementOverrides without starting a transaction, so a transaction must already be open on the
 * document.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.State;
using System;

namespace SOLRONIX.Revit.WorkingViews.Visualization
{
    /// <summary>
    /// Resets graphic overrides.
    /// </summary>
    internal static class WorkingViewGraphicsResetService
    {
        /// <summary>
        /// Resets all graph values to default
        /// </summary>
        public static void ResetColors(Document doc, View view)
        {
            // The view must belong to doc; a view of another open model is ignored.
            if (doc == null || view == null || !view.Document.Equals(doc))
                return;

            var elementIds = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds();

            WorkingViewDocumentState state = null;

            WorkingViewStateStore.TryGet(doc, out state);

            OverrideGraphicSettings defaultOverrides = new OverrideGraphicSettings();

            int updatedCount = 0;

            foreach (var id in elementIds)
            {
                // With session state, the cached settings spare a GetElementOverrides call per
                // element. Without state, each element is read from the view.
                var overrides = state != null
                    ? WorkingViewElementOverridesCache.Get(view, state, id, out bool _)
                    : view.GetElementOverrides(id);

                bool changed = false;

                // Comparing against a fresh OverrideGraphicSettings resets only the fields the
                // check colouring sets, so selection transparency and line colour stay on the
                // element.
                if (overrides.SurfaceForegroundPatternId != defaultOverrides.SurfaceForegroundPatternId)
                {
                    overrides.SetSurfaceForegroundPatternId(defaultOverrides.SurfaceForegroundPatternId);
                    changed = true;
                }

                if (!RevitColorComparer.AreEqual(overrides.SurfaceForegroundPatternColor, defaultOverrides.SurfaceForegroundPatternColor))
                {
                    overrides.SetSurfaceForegroundPatternColor(defaultOverrides.SurfaceForegroundPatternColor);
                    changed = true;
                }

                // Elements that already carry default surface values are not written.
                if (!changed)
                    continue;

                view.SetElementOverrides(id, overrides);
                updatedCount++;
            }

            if (state != null)
                WorkingViewVisualStateCache.ClearAfterColorReset(state);

            Logger.Write(
                $"Working view color overrides reset. Elements={updatedCount}/{elementIds.Count}.",
                LogLevel.Info);
        }

        /// <summary>
        /// Resets the element highlighting caused by selection.
        /// </summary>
        public static void Reset(Document doc, View view)
        {
            if (doc == null || view == null || view.Document.Equals(doc) == false)
                return;

            var elementIds = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds();

            foreach (var id in elementIds)
            {
                // Every element is written, including one without overrides, because no comparison
                // is made here.
                view.SetElementOverrides(id, new OverrideGraphicSettings());
            }

            // An empty OGS clears every override category at once. Reflect that broad state in
            // the session cache so the next check or selection pass cannot wrongly assume it only
            // needs to replace a previous solid-fill color.
            if (!WorkingViewStateStore.TryGet(doc, out WorkingViewDocumentState state))
            {
                // Without session state there is no cache to clear, and the method returns before
                // the log line.
                return;
            }
            WorkingViewVisualStateCache.ClearAfterGraphicsReset(state);
            Logger.Write($"Working view graphic overrides reset. Elements={elementIds.Count}.", LogLevel.Info);
        }
    }
}
