/*
 * Dispatches host events to the LRPS services. Idle ticks drain pending preview and parameter
 * work, and model changes feed the automatic parameter service. Output suppression toggles preview
 * drawing, and closing or shutdown releases per-document caches.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;

namespace telretia.Modules.LRPS;

internal sealed class LrpsModule : TelretiaModule
{
    internal override int Order => 90;

    internal override void OnIdling(UIApplication application)
    {
        LrpsReferencePreview.ProcessPendingChanges(application);
        LrpsAutomaticParameterService.ProcessPendingChanges(application);
    }

    internal override void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        // Change events are forwarded only when they do not come from an automatic transaction and
        // the document has the service enabled.
        if (!LrpsAutomaticParameterService.IsAutomaticTransaction(e)
            && LrpsAutomaticParameterService.IsEnabled(e.GetDocument()))
        {
            LrpsAutomaticParameterService.HandleDocumentChanged(e);
        }
    }

    internal override void OnOutputSuppressed(Document document, bool suppressed)
    {
        LrpsReferencePreview.SetOutputSuppressed(document, suppressed);
    }

    internal override void OnDocumentClosing(Document document)
    {
        LrpsAutomaticParameterService.Clear(document);
        LrpsJsonApplyService.ClearReferenceFileCache(document);
    }

    internal override void Shutdown()
    {
        LrpsReferencePreview.Shutdown();
        LrpsAutomaticParameterService.ClearAll();
        // Failures are collected instead of thrown at once, so one document whose cache cannot be
        // cleared does not stop cleanup of the others.
        List<Exception> cleanupErrors = new List<Exception>();

        // Globals.App may be null; then no documents are visited and no error is raised.
        if (Globals.App != null)
        {
            foreach (Document document in Globals.App.Documents)
            {
                try
                {
                    LrpsJsonApplyService.ClearReferenceFileCache(document);
                }
                catch (Exception exception)
                {
                    cleanupErrors.Add(exception);
                }
            }
        }

        if (cleanupErrors.Count > 0)
        {
            // Thrown only after every document was tried, with all collected failures in one
            // exception.
            throw new AggregateException(
                "Document reference cache cleanup failed.",
                cleanupErrors);
        }
    }
}
