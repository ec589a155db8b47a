/*
 * Locates and activates the working view of a project document by checking three sources in order.
 * First comes the session state from WorkingViewStateStore, then the unique id kept by
 * DocumentDataStore, and last a non-template 3D view named exactly WorkingViewName. A view found
 * this way is written back to the session state, so later calls return early. Activate creates a
 * new view through WorkingViewCreationService when no source yields one. Family documents never
 * have a working view.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews.Filters;
using SOLRONIX.Revit.WorkingViews.State;
using System;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews
{
    internal static class WorkingViewService
    {
        /// <summary>
        /// The value stays for backwards compatibility, but it is no longer the
        /// single source of truth.
        /// </summary>
        public static readonly string WorkingViewName = "SOLRONIX-3D-WORKING-VIEW";

        /// <summary>
        /// Returns true for a match with the cached id or the stored unique id; a stored-id match
        /// also caches the view's id, so the next call returns at the first check. Unlike Find, a
        /// matching name alone never qualifies a view.
        /// </summary>
        public static bool IsWorkingView(View view)
        {
            if (view == null) return false;

            Document doc = view.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                return false;
            }

            string docKey = WorkingViewStateStore.GetDocumentKey(doc);
            WorkingViewDocumentState state = WorkingViewStateStore.GetOrCreate(doc, docKey, true);

            if (state.WorkingViewId == view.Id)
            {
                return true;
            }

            string storedWorkingViewUniqueId = DocumentDataStore.GetWorkingViewUniqueId(doc);
            // Unique ids are compared ordinally, and a blank stored value never matches any view.
            bool storedViewIsActive = !string.IsNullOrWhiteSpace(storedWorkingViewUniqueId)
                && string.Equals(storedWorkingViewUniqueId, view.UniqueId, StringComparison.Ordinal);

            if (storedViewIsActive)
            {
                state.WorkingViewId = view.Id;
                Logger.Write(
                    "Stored working view detected and added to session cache.",
                    LogLevel.Debug);
            }

            return storedViewIsActive;
        }

        /// <summary>
        /// Returns null for a missing or family document and when no stored or named view exists.
        /// It never creates a view.
        /// </summary>
        public static View3D Find(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument)
                return null;

            string docKey = WorkingViewStateStore.GetDocumentKey(doc);

            View3D viewFromSession = GetCachedView(doc, docKey);
            if (viewFromSession != null)
            {
                return viewFromSession;
            }

            string workingViewUniqueId = DocumentDataStore.GetWorkingViewUniqueId(doc);
            View3D existing = FindStoredOrNamedView(doc, workingViewUniqueId);
            if (existing == null)
                return null;

            CacheWorkingView(doc, docKey, existing);
            return existing;
        }

        /// <summary>
        /// Unlike Find, this creates the view when none is found. Any exception along the way is
        /// logged instead of thrown to the caller.
        /// </summary>
        public static void Activate(UIDocument uiDoc)
        {
            if (uiDoc == null)
                return;

            Document doc = uiDoc.Document;
            string docKey = WorkingViewStateStore.GetDocumentKey(doc);

            try
            {
                View3D cachedView = GetCachedView(doc, docKey);
                if (cachedView != null)
                {
                    uiDoc.ActiveView = cachedView;
                    return;
                }

                string storedWorkingViewUniqueId = DocumentDataStore.GetWorkingViewUniqueId(doc);

                View3D existingView = FindStoredOrNamedView(doc, storedWorkingViewUniqueId);

                // Upgrade from the legacy name-only marker on the first toggle after an update.
                if (existingView != null && string.IsNullOrWhiteSpace(storedWorkingViewUniqueId))
                {
                    // A view found only by name gets its unique id stored here, so later lookups
                    // no longer depend on the name.
                    DocumentDataStore.SetWorkingView(doc, existingView);
                }

                if (existingView == null || existingView.IsTemplate)
                {
                    Logger.Write("No stored working view found. A new working view will be created.", LogLevel.Info);
                    // CreateAndActivate already activates and stores the new view; the code below
                    // then caches its id and sets it active again.
                    existingView = WorkingViewCreationService.CreateAndActivate(uiDoc);

                    if (existingView == null)
                    {
                        Logger.Write("Working view could not be created.", LogLevel.Error);
                        return;
                    }
                }

                CacheWorkingView(doc, docKey, existingView);

                uiDoc.ActiveView = existingView;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Activate working view", ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// A cached id counts only if it still resolves to a non-template View3D. A deleted view
        /// resolves to null, so the caller falls through to the stored id.
        /// </summary>
        private static View3D GetCachedView(Document doc, string docKey)
        {
            WorkingViewDocumentState state;
            if (WorkingViewStateStore.TryGet(docKey, out state))
            {
                ElementId cachedId = state.WorkingViewId;
                if (cachedId != null &&
                    cachedId != ElementId.InvalidElementId &&
                    doc.GetElement(cachedId) is View3D cachedView &&
                    !cachedView.IsTemplate)
                {
                    return cachedView;
                }
            }

            return null;
        }

        private static View3D FindStoredOrNamedView(Document doc, string workingViewUniqueId)
        {
            // A blank id skips the lookup. An id that resolves to something other than a View3D,
            // or to a template, falls back to the name search.
            View3D view = string.IsNullOrWhiteSpace(workingViewUniqueId)
                ? null
                : doc.GetElement(workingViewUniqueId) as View3D;

            if (view == null || view.IsTemplate)
            {
                // Fallback for the first run of this version, where older generated
                // views may already exist but have not been marked yet.
                view = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(candidate => !candidate.IsTemplate
                        && string.Equals(candidate.Name, WorkingViewName, StringComparison.Ordinal));
            }

            return view;
        }

        /// <summary>
        /// Overwrites any earlier cached id for the document. Callers always pass a view already
        /// checked as non-null.
        /// </summary>
        private static void CacheWorkingView(Document doc, string docKey, View3D view)
        {
            WorkingViewDocumentState state = WorkingViewStateStore.GetOrCreate(doc, docKey, false);
            state.WorkingViewId = view.Id;
        }
    }
}
