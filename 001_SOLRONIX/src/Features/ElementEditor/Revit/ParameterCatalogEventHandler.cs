/*
 * Reads a parameter placeholder catalog for an element inside a Revit external event and hands it
 * to a callback. Request stores the element and callback and raises the event; Revit later calls
 * Execute. Execute takes and clears that pending pair, opens an SOLRONIXAccess scope for the generation
 * captured at construction, reads the catalog and invokes the callback. Only one request can be
 * pending: a second Request made before Execute replaces the first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.Parameters;
using System;

namespace SOLRONIX.Features.ElementEditor.Revit
{
    /// <summary>
    /// External event used to read Revit parameter metadata with Revit API access.
    /// </summary>
    internal sealed class ParameterCatalogEventHandler : IExternalEventHandler, IDisposable
    {
        private readonly ExternalEvent _event;
        /// <summary>
        /// Captured once at construction and passed to SOLRONIXAccess.Enter on every Execute.
        /// </summary>
        private readonly long _generation = SOLRONIXAccess.Generation;
        private Element _element;
        private Action<ParameterPlaceholderCatalog> _completed;
        private bool _disposed;

        public ParameterCatalogEventHandler()
        {
            _event = ExternalEvent.Create(this);
        }

        public void Request(Element element, Action<ParameterPlaceholderCatalog> completed)
        {
            if (_disposed || !SOLRONIXAccess.IsAvailable)
            {
                return;
            }

            _element = element;
            _completed = completed;
            _event.Raise();
        }

        public void Execute(UIApplication app)
        {
            Element element = _element;
            Action<ParameterPlaceholderCatalog> completed = _completed;
            // Cleared before the work, so the handler keeps no element reference afterwards and a
            // Request made from inside the callback is not wiped out.
            _element = null;
            _completed = null;

            using (IDisposable access = _disposed ? null : SOLRONIXAccess.Enter(_generation))
            {
                // A disposed handler or a refused scope returns without ever calling the callback.
                if (access == null)
                {
                    return;
                }

                ParameterPlaceholderCatalog catalog = ParameterPlaceholderCatalog.Empty;

                try
                {
                    catalog = ParameterPlaceholderCatalog.Read(element);
                }
                catch (Exception ex)
                {
                    // On a read failure the callback still runs and receives the empty catalog.
                    Logger.Write(ex, LogLevel.Error, nameof(Execute), "ParameterCatalogEventHandler.cs");
                }

                completed?.Invoke(catalog);
            }
        }

        public string GetName() => "SOLRONIX - Read placeholder parameters";

        public void Dispose()
        {
            // Only the first call made while SOLRONIXAccess is available disposes the event; later
            // calls do nothing.
            if (_disposed || !SOLRONIXAccess.IsAvailable)
            {
                return;
            }

            _disposed = true;
            _element = null;
            _completed = null;
            _event.Dispose();
        }
    }
}
