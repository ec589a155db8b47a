/*
 * Runs model queries and element picking for the input window through a Revit external event, so
 * the Revit API is called in the handler's Execute instead of directly from WPF code. Request
 * stores a single pending action with the active document and a staleness check, then raises the
 * event. Execute drops the action if the window is hidden, the check fails or the active document
 * has changed, and passes any error to the failure callback. Only one request can be pending or
 * running at a time.
 */
using telretia.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>Runs Revit-owned input interactions from the Window UI thread.</summary>
    internal sealed class DynamoInputSelectionController : IExternalEventHandler, IDisposable
    {
        private readonly Window _owner;
        private readonly Action<Exception> _failure;
        private readonly ExternalEvent _event;
        /// <summary>
        /// Set by Request and cleared by Execute or Dispose; together these hold a single pending
        /// request.
        /// </summary>
        private Action<UIApplication, Document> _pending;
        private Document _origin;
        private Func<bool> _isCurrent;
        private bool _disposed;
        /// <summary>
        /// True while an action runs, so requests made during it are ignored.
        /// </summary>
        private bool _executing;

        internal DynamoInputSelectionController(Window owner, Action<Exception> failure)
        {
            _owner = owner;
            _failure = failure;
            _event = ExternalEvent.Create(this);
        }

        public string GetName() { return "DynamoVault input selection"; }

        internal void Load(DynamoInputKind kind, Func<bool> isCurrent,
            Action<List<DynamoInputChoice>> loaded)
        {
            Request(isCurrent, (_, document) =>
            {
                var choices = DynamoInputContext.Choices(document, kind);
                loaded(choices);
                Logger.Write($"Dynamo input choices loaded. Kind: {kind}; Choices: {choices.Count}.");
            });
        }

        internal void Pick(string name, Func<bool> isCurrent, Action<DynamoInputChoice> selected)
        {
            Request(isCurrent, (application, document) =>
            {
                // Hides the window so the user can click in the model, and shows it again
                // afterwards unless the controller has been disposed.
                _owner.Hide();
                try
                {
                    var reference = application.ActiveUIDocument.Selection.PickObject(
                        ObjectType.Element, i18n.GetString("DynamoVault.Input.PickElement", name));
                    var element = document.GetElement(reference.ElementId);
                    // isCurrent is checked again because the window may have moved on while the
                    // user was picking.
                    if (element != null && element.IsValidObject && isCurrent())
                    {
                        selected(DynamoInputContext.Choice(element, DynamoInputContext.Key(document), true));
                        Logger.Write("Dynamo input element selection completed.");
                    }
                }
                finally { if (!_disposed) _owner.Show(); }
            });
        }

        private void Request(Func<bool> isCurrent, Action<UIApplication, Document> action)
        {
            // A second request made while one is pending or running is dropped without calling the
            // failure callback.
            if (_disposed || _pending != null || _executing) return;
            _origin = Globals.CurrentDocument;
            _isCurrent = isCurrent;
            _pending = action;
            try
            {
                // When Revit does not accept the event, the stored request is cleared and a Busy
                // failure is reported.
                if (_event.Raise() == ExternalEventRequest.Accepted) return;
                _pending = null;
                _origin = null;
                _isCurrent = null;
                _failure(new PersonalToolException("DynamoVault.Tools.Busy"));
            }
            catch (Exception exception)
            {
                _pending = null;
                _origin = null;
                _isCurrent = null;
                _failure(exception);
            }
        }

        public void Execute(UIApplication application)
        {
            // Pending state is taken and cleared first, so a new request can be stored while this
            // one runs.
            var action = _pending;
            var origin = _origin;
            var isCurrent = _isCurrent;
            _pending = null;
            _origin = null;
            _isCurrent = null;
            // A request whose window was hidden or whose staleness check fails is dropped without
            // reporting anything.
            if (_disposed || action == null || !_owner.IsVisible || isCurrent?.Invoke() != true) return;
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null) return;
                try
                {
                    _executing = true;
                    var document = application.ActiveUIDocument?.Document;
                    // The action runs only against the document that was active when it was
                    // requested.
                    if (document == null || !document.IsValidObject || origin == null
                        || !origin.Equals(document))
                        throw new PersonalToolException("DynamoVault.Input.ContextChanged");
                    action(application, document);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Exception exception) { _failure(exception); }
                finally { _origin = null; _isCurrent = null; _executing = false; }
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Afterwards requests are ignored and a queued Execute does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _pending = null;
            _origin = null;
            _isCurrent = null;
            _event.Dispose();
        }
    }
}
