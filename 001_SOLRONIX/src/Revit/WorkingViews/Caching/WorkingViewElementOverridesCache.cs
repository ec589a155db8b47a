/*
 * Remembers each element's graphic overrides in the document state, for one view at a time. Asking
 * about a different view empties the cache first. Copies go in and come out, so callers can modify
 * what they receive without changing the cached entry.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Revit.WorkingViews.Caching
{
    internal static class WorkingViewElementOverridesCache
    {
        private static void EnsureForView(View view, WorkingViewDocumentState docInfo)
        {
            if (docInfo.ElementOverridesViewId == view.Id)
                return;

            docInfo.ElementOverrides.Clear();
            docInfo.ElementOverridesViewId = view.Id;
        }

        public static OverrideGraphicSettings Get(View view, WorkingViewDocumentState docInfo, ElementId elementId, out bool cacheHit)
        {
            EnsureForView(view, docInfo);

            if (docInfo.ElementOverrides.TryGetValue(elementId, out var cached))
            {
                cacheHit = true;
                return new OverrideGraphicSettings(cached);
            }

            cacheHit = false;
            // A miss caches the element's overrides as read from the view at this moment.
            var current = view.GetElementOverrides(elementId);
            docInfo.ElementOverrides[elementId] = new OverrideGraphicSettings(current);
            return current;
        }

        public static void Store(View view, WorkingViewDocumentState docInfo, ElementId elementId, OverrideGraphicSettings ogs)
        {
            if (ogs == null)
                return;

            EnsureForView(view, docInfo);
            docInfo.ElementOverrides[elementId] = new OverrideGraphicSettings(ogs);
        }
    }
}
