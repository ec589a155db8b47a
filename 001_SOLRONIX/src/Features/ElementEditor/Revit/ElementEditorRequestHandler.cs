/*
 * Queues editor actions and runs them in Revit's API context through one external event, disabling
 * the pane while work waits. Dispatch stores or chains the action and raises the event. Execute
 * takes the queued action, checks that the generation, the document and the working view still
 * match, and then runs the action inside an access scope.
 */
using System;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Infrastructure.Logging;
using Document = Autodesk.Revit.DB.Document;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace SOLRONIX.Features.ElementEditor.Revit
{
    internal sealed class ElementEditorRequestHandler : IExternalEventHandler, IDisposable
    {
        private readonly ExternalEvent _event;
        private readonly Func<Document> _getDocument;
        private readonly Action<UIApplication> _prepareExecution;
        private readonly Action<bool> _setPaneEnabled;
        /// <summary>
        /// Captured at construction. Requests stop once the current generation differs.
        /// </summary>
        private readonly long _generation = SOLRONIXAccess.Generation;
        private Action _pending;
        private bool _disposed;
        public bool IsExecuting { get; private set; }

        public ElementEditorRequestHandler(Func<Document> getDocument, Action<UIApplication> prepareExecution, Action<bool> setPaneEnabled)
        {
            _getDocument = getDocument; _prepareExecution = prepareExecution; _setPaneEnabled = setPaneEnabled;
            _event = ExternalEvent.Create(this);
        }

        public void Dispatch(Action action,bool disablePane = true)
        {
            if (_disposed || !SOLRONIXAccess.IsCurrent(_generation) || !SOLRONIXAccess.IsAvailable) return;
            // Inside Execute the API context is already available, so nested requests run at once
            // instead of being queued.
            if (IsExecuting) { action(); return; }
            if (_getDocument() == null) return;
            if (_pending != null)
            {
                // A second request made before Execute is chained after the first, so both run in
                // dispatch order from the one raised event.
                var previous = _pending; _pending = delegate { previous(); action(); };
                if (disablePane) _setPaneEnabled(false); return;
            }
            _pending = action; if (disablePane) _setPaneEnabled(false);
            var request = _event.Raise();
            // On rejection, the queued action is dropped and the pane is re-enabled according to
            // availability.
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                _pending = null; _setPaneEnabled(SOLRONIXAccess.IsAvailable);
                Logger.Write("Element editor pane: external request rejected (" + request + ").", LogLevel.Warning);
            }
        }
        public void CancelPending() { _pending = null; }
        public string GetName() { return "SOLRONIX - Element editor pane"; }
        public void Execute(UIApplication app)
        {
            // The queue is cleared before running, so an action queued after this point raises a
            // new event.
            var operation = _pending; _pending = null;
            try
            {
                using (var access = _disposed ? null : SOLRONIXAccess.Enter(_generation))
                {
                    if (access == null || operation == null) return;
                    // The document or view may have changed between Raise and Execute. In that
                    // case the queued work is discarded.
                    if (!ElementEditorContext.IsSameDocument(app.ActiveUIDocument?.Document, _getDocument()) || !ElementEditorContext.IsWorkingView(app))
                    { Logger.Write("Element editor pane: request cancelled because the document or working view changed.", LogLevel.Warning); return; }
                    _prepareExecution(app); IsExecuting = true; operation();
                }
            }
            catch (Exception exception) { Logger.Write(exception, LogLevel.Error); }
            finally { IsExecuting = false; _setPaneEnabled(SOLRONIXAccess.IsAvailable); }
        }
        public void Dispose()
        {
            if (_disposed) return; _disposed = true; CancelPending(); _event.Dispose();
        }
    }
}
