/*
 * Fades every visible element of the working view that is not selected and shows the selected ones
 * normally. It does this by setting surface transparency and projection-line colour in the element
 * overrides. Apply builds the new highlighted and hidden sets from the cached visible set and
 * diffs them against the snapshot kept in the session state. It gathers the changed overrides
 * through CollectPendingOverrides and writes them in one transaction that it starts itself. The
 * snapshot and override cache change only after a successful commit, and surface colours written
 * by the check pass are carried along untouched.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.State;
using System.Collections.Generic;

namespace SOLRONIX.Revit.WorkingViews.Visualization
{
    /// <summary>
    /// Applies selection highlighting.
    /// </summary>
    internal static class WorkingViewSelectionVisualizer
    {
        /// <summary>Name of the transaction that is used for applying overrides to elements</summary>
        internal const string TransactionName = "SOLRONIX - Update Selected Elements";

        /// <summary>
        /// Sets element's graphic overrides
        /// </summary>
        /// <param name="doc">Recent opened document</param>
        /// <param name="view">Working in view</param>
        /// <param name="elements">List of all elements which are should being highlighted</param>
        public static void Apply(Document doc, View view, IList<Element> elements)
        {
            // Do nothing when document is not loaded
            if (doc == null || view == null)
            {
                return;
            }

            // Resolve runtime state for this model.
            // Selection visualization must not touch persistent mapping or PCF artifacts.
            if (!WorkingViewStateStore.TryGet(doc, out var docInfo))
            {
                // Without state created earlier for this document, selection changes leave the
                // view untouched.
                return;
            }

            // Cached visible set is the primary source for the current highlight snapshot.
            WorkingViewVisibilityCache.EnsureForView(doc, view, docInfo);
            WorkingViewVisualStateCache.EnsureSelectionForView(view, docInfo);

            HashSet<ElementId> highlightedElements;
            // A null or empty selection highlights every visible element, so nothing is faded.
            // Selected elements outside the cached visible set are ignored.
            if (elements == null || elements.Count == 0)
            {
                highlightedElements = new HashSet<ElementId>(docInfo.VisibleElements);
            }
            else
            {
                highlightedElements = new HashSet<ElementId>();

                foreach (Element element in elements)
                {
                    if (element != null && docInfo.VisibleElements.Contains(element.Id))
                    {
                        highlightedElements.Add(element.Id);
                    }
                }
            }

            // Hidden means visible but not selected. Example: visible A, B, C with B selected
            // gives highlighted B and hidden A, C.
            HashSet<ElementId> hiddenElements = new HashSet<ElementId>(docInfo.VisibleElements);
            hiddenElements.ExceptWith(highlightedElements);

            List<ElementId> elementsToUnhide = new List<ElementId>();

            // Only elements whose role changed since the last snapshot get new overrides.
            // Continuing the example after an earlier empty selection, the previous highlighted
            // set is A, B, C and the hidden set is empty, so nothing is unhidden and A and C are
            // hidden.
            foreach (ElementId elementId in highlightedElements)
            {
                if (!docInfo.HighlightedElements.Contains(elementId))
                {
                    elementsToUnhide.Add(elementId);
                }
            }

            List<ElementId> elementsToHide = new List<ElementId>();

            foreach (ElementId elementId in hiddenElements)
            {
                if (!docInfo.HiddenElements.Contains(elementId))
                {
                    elementsToHide.Add(elementId);
                }
            }

            // When no element changed role, the stored snapshot already matches and is left as it
            // is.
            if (elementsToUnhide.Count == 0 && elementsToHide.Count == 0)
            {
                return;
            }

            // Revit surface transparency runs from 0 to 100: SelectedElementTransparency (0) shows
            // the element fully opaque and HiddenElementTransparency (85) leaves it faded.
            Color unhideLineColor = WorkingViewVisualSettings.SelectedElementLineColor;
            Color hideLineColor = WorkingViewVisualSettings.HiddenElementLineColor;

            // Before this selection-specific OGS write, the Element Mapping service already
            // updates the check colors for the same active working view. Therefore only write
            // the selection's projection-line colors and transparency here. Surface colors do
            // not need to be written again. Calling SetElementOverrides is intentional: it is
            // pattern matching and can take roughly one second for a few hundred elements, but
            // avoiding the write would leave Revit's graphics buffer with the selection colors.
            List<KeyValuePair<ElementId, OverrideGraphicSettings>> pendingOverrides = new List<KeyValuePair<ElementId, OverrideGraphicSettings>>(
                elementsToUnhide.Count + elementsToHide.Count);
            CollectPendingOverrides(
                view,
                docInfo,
                elementsToUnhide,
                WorkingViewVisualSettings.SelectedElementTransparency,
                unhideLineColor,
                pendingOverrides);
            CollectPendingOverrides(
                view,
                docInfo,
                elementsToHide,
                WorkingViewVisualSettings.HiddenElementTransparency,
                hideLineColor,
                pendingOverrides);

            // One transaction for the whole selection makes all overrides the same undo unit.
            // Multiple elements in one transaction did not visibly increase Revit's first
            // pattern-generation stage; it is mandatory Graphics API work.
            if (pendingOverrides.Count > 0)
            {
                // Revit refuses to start a transaction while another is open on the document, so
                // Apply must be called outside one.
                using (Transaction transaction = new Transaction(doc, TransactionName))
                {
                    transaction.Start();

                    foreach (var pendingOverride in pendingOverrides)
                    {
                        view.SetElementOverrides(pendingOverride.Key, pendingOverride.Value);
                    }

                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        Logger.Write(
                            "Working view highlighting was not applied because the transaction did not commit.",
                            LogLevel.Warning);
                        // Returning here leaves both the override cache and the snapshot at their
                        // old values, so the next call computes the same pending changes again.
                        return;
                    }

                    foreach (var pendingOverride in pendingOverrides)
                    {
                        // The cache mirrors only overrides that Revit accepted in the committed
                        // transaction.
                        WorkingViewElementOverridesCache.Store(view, docInfo, pendingOverride.Key, pendingOverride.Value);
                    }
                }
            }

            // The snapshot is replaced even when nothing was pending because every override
            // already matched.
            int applyCount = pendingOverrides.Count;
            docInfo.HighlightedElements.Clear();
            docInfo.HighlightedElements.UnionWith(highlightedElements);
            docInfo.HiddenElements.Clear();
            docInfo.HiddenElements.UnionWith(hiddenElements);
            Logger.Write(
                $"{highlightedElements.Count} highlighted, {hiddenElements.Count} hidden, {applyCount} OGS written",
                LogLevel.Debug);
        }

        /// <summary>
        /// Reads each element's overrides through the session cache and sets the requested surface
        /// transparency and projection-line colour on that copy. The copy is queued only when one
        /// of the two differed, and all other fields, including the check colours, stay as they
        /// were.
        /// </summary>
        private static void CollectPendingOverrides(
            View view,
            WorkingViewDocumentState docInfo,
            List<ElementId> elementIds,
            int transparency,
            Color lineColor,
            List<KeyValuePair<ElementId, OverrideGraphicSettings>> pendingOverrides)
        {
            foreach (ElementId elementId in elementIds)
            {
                OverrideGraphicSettings overrides = WorkingViewElementOverridesCache.Get(
                    view,
                    docInfo,
                    elementId,
                    out bool _);
                bool changed = false;

                // Keep selection transparency and line color in one OGS. A read-modify-write
                // avoids clearing any other Element Mapping override that already existed.
                if (overrides.Transparency != transparency)
                {
                    overrides.SetSurfaceTransparency(transparency);
                    changed = true;
                }

                if (!RevitColorComparer.AreEqual(overrides.ProjectionLineColor, lineColor))
                {
                    overrides.SetProjectionLineColor(lineColor);
                    changed = true;
                }

                // An element whose cached settings already match is not queued and causes no Revit
                // write.
                if (changed)
                {
                    pendingOverrides.Add(new KeyValuePair<ElementId, OverrideGraphicSettings>(elementId, overrides));
                }
            }
        }
    }
}
