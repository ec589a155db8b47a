/*
 * Resets the per-view visual bookkeeping held in the document state. The two Ensure methods clear
 * their sets when a different view comes in, so highlight, hidden and parsing states never carry
 * over between views. The two Clear methods also reset the view ids to InvalidElementId, so the
 * next Ensure call treats any view as new.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Revit.WorkingViews.Caching
{
    internal static class WorkingViewVisualStateCache
    {
        public static void EnsureSelectionForView(View view, WorkingViewDocumentState docInfo)
        {
            if (docInfo.SelectionVisualStateViewId == view.Id)
                return;

            docInfo.HighlightedElements.Clear();
            docInfo.HiddenElements.Clear();
            docInfo.SelectionVisualStateViewId = view.Id;
        }

        public static void EnsureParsingForView(View view, WorkingViewDocumentState docInfo)
        {
            if (docInfo.ParsingVisualStateViewId == view.Id)
                return;

            docInfo.ParsingVisualStates.Clear();
            docInfo.ParsingVisualStateViewId = view.Id;
        }

        public static void ClearAfterGraphicsReset(WorkingViewDocumentState docInfo)
        {
            docInfo.ElementOverrides.Clear();
            docInfo.ElementOverridesViewId = ElementId.InvalidElementId;
            docInfo.HighlightedElements.Clear();
            docInfo.HiddenElements.Clear();
            docInfo.SelectionVisualStateViewId = ElementId.InvalidElementId;
            docInfo.ParsingVisualStates.Clear();
            docInfo.ParsingVisualStateViewId = ElementId.InvalidElementId;
            docInfo.DeviatingElements.Clear();
        }

        /// <summary>
        /// Unlike ClearAfterGraphicsReset, this keeps the highlighted and hidden sets and the
        /// selection view id, so selection state survives a color reset.
        /// </summary>
        public static void ClearAfterColorReset(WorkingViewDocumentState docInfo)
        {
            docInfo.ElementOverrides.Clear();
            docInfo.ElementOverridesViewId = ElementId.InvalidElementId;
            docInfo.ParsingVisualStates.Clear();
            docInfo.ParsingVisualStateViewId = ElementId.InvalidElementId;
            docInfo.DeviatingElements.Clear();
        }
    }
}
