/*
 * Runs the compare window's requests on Revit's main thread: compare, reset overrides or load the
 * filter options for the 3D view the window was opened for, and hands the result back through
 * Completed. A failed run reports a null result.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DocumentEditHistory
{
    /// <summary>
    /// Runs the compare window's latest request on Revit's main thread, one per external event
    /// raise. SetRequest stores the request under a lock, and a second call before Execute runs
    /// replaces the first. Execute takes and clears it, resolves the bound 3D view, and dispatches
    /// by Action to DocumentEditHistoryCompareService inside a TelretiaRuntime operation. Completed
    /// then receives the service result, or null when EnterOperation returned null or the run
    /// threw.
    /// </summary>
    internal sealed class DocumentEditHistoryCompareExternalEventHandler : IExternalEventHandler
    {
        private readonly object _sync = new object();
        private DocumentEditHistoryCompareRequest _request;

        internal Action<DocumentEditHistoryCompareResult> Completed { get; set; }

        internal void SetRequest(DocumentEditHistoryCompareRequest request)
        {
            lock (_sync)
                _request = request;
        }

        public void Execute(UIApplication app)
        {
            DocumentEditHistoryCompareRequest request;
            lock (_sync)
            {
                request = _request;
                // Clearing the request means a later raise with no new request returns early
                // without calling Completed.
                _request = null;
            }
            if (request == null)
                return;
            DocumentEditHistoryCompareResult result = null;
            try
            {
                using (IDisposable operation = TelretiaRuntime.EnterOperation())
                {
                    if (operation != null)
                    {
                        Document document = request.Document;
                        // A closed document, or an id that no longer names a 3D view, passes a
                        // null view on to the service methods.
                        View3D view = document == null || !document.IsValidObject
                            ? null
                            : document.GetElement(request.BoundViewIdValue.ToElementIdValue()) as View3D;
                        switch (request.Action)
                        {
                            case DocumentEditHistoryCompareAction.LoadFilterOptions:
                                result = DocumentEditHistoryCompareService.LoadFilterOptions(document, view, request);
                                break;
                            case DocumentEditHistoryCompareAction.ResetOverrides:
                                result = DocumentEditHistoryCompareService.ResetOverrides(document, view);
                                break;
                            // Compare and any other action not listed above both run a compare.
                            default:
                                result = DocumentEditHistoryCompareService.Compare(document, view, request);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write($"Document edit history request failed. Action: {request.Action}.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
                result = null;
            }
            // This sits after the catch, so the window is told about failed runs as well as
            // successful ones.
            Completed?.Invoke(result);
        }

        public string GetName()
        {
            return "DocumentEditHistory compare";
        }
    }
}
