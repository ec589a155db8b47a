/*
 * Caches the ids of all non-type elements visible in one view and drops that list when filter
 * changes may alter visibility. EnsureForView refills the list when it is marked invalid or was
 * built for another view. It also trims the highlighted and hidden sets to elements still visible.
 * Invalidate clears only the visible list, and the other sets are trimmed at the next refill.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Revit.WorkingViews.Caching
{
    internal static class WorkingViewVisibilityCache
    {
        public static void EnsureForView(Document doc, View view, WorkingViewDocumentState docInfo)
        {
            if (docInfo.VisibleElementsCacheValid &&
                docInfo.VisibleElementsViewId == view.Id)
                return;

            var visibleIds = new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .ToElementIds();

            docInfo.VisibleElements.Clear();
            docInfo.VisibleElements.UnionWith(visibleIds);
            docInfo.VisibleElementsViewId = view.Id;
            docInfo.VisibleElementsCacheValid = true;
            docInfo.HighlightedElements.IntersectWith(docInfo.VisibleElements);
            docInfo.HiddenElements.IntersectWith(docInfo.VisibleElements);

            Logger.Write(
                $"Working view visibility cache updated. Elements={docInfo.VisibleElements.Count}.",
                LogLevel.Debug,
                "EnsureForView",
                SourceFilePath.SourcePath());
        }

        public static void Invalidate(Document doc)
        {
            if (doc == null)
                return;

            // A document without stored working-view state has nothing to invalidate.
            if (!WorkingViewStateStore.TryGet(doc, out var docInfo))
                return;

            docInfo.VisibleElementsCacheValid = false;
            docInfo.VisibleElementsViewId = ElementId.InvalidElementId;
            docInfo.VisibleElements.Clear();
        }
    }
}
