/*
 * Carries one request to switch automatic parameter updates on or off from a waiting window onto
 * the Revit API thread. RequestSetEnabled fills three fields. Revit later calls Execute, which
 * copies those fields and saves through LrpsAutomationStorage. Only after a successful save does
 * it apply the change and update the window. The fields hold a single pending request, and once an
 * operation has been entered, Execute always clears them for the next one.
 */
using telretia.Core;
using telretia.Modules.LRPS.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// ExternalEvent handler for modifiable LRPS settings storage writes.
    /// </summary>
    internal sealed class LrpsAutomationExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Document carrying the modifiable storage write.
        /// </summary>
        private Document _document;

        /// <summary>
        /// Requested automatic update state.
        /// </summary>
        private bool? _enabled;

        /// <summary>
        /// Window waiting for the storage write result.
        /// </summary>
        private FileSelectionWindow _window;

        /// <summary>
        /// Requests one modifiable storage write on the Revit API thread.
        /// </summary>
        /// <param name="document">Document carrying the write.</param>
        /// <param name="enabled">Requested automatic update state.</param>
        /// <param name="window">Window waiting for the result.</param>
        internal void RequestSetEnabled(Document document, bool enabled, FileSelectionWindow window)
        {
            // There is no queue: calling this again before Execute runs overwrites all three
            // values, so only the last request is saved.
            _document = document;
            _enabled = enabled;
            _window = window;
        }

        /// <summary>
        /// Clears queued handler state.
        /// </summary>
        internal void Clear()
        {
            _document = null;
            _enabled = null;
            _window = null;
        }

        /// <summary>
        /// Executes the queued storage write.
        /// </summary>
        /// <param name="app">Current Revit application.</param>
        public void Execute(UIApplication app)
        {
            // When no operation can be entered, Execute returns before the try block, so the
            // pending fields are left untouched.
            using (var operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null)
                {
                    return;
                }

                // The fields are copied to locals because the finally block calls Clear, while the
                // catch and finally blocks still need the window.
                Document document = _document;
                bool? enabled = _enabled;
                FileSelectionWindow window = _window;

                try
                {
                    // An Execute without a prior request ends here, but the finally block still
                    // runs.
                    if (document == null || !enabled.HasValue)
                    {
                        return;
                    }

                    // Saving comes first; the service and the window hear about the new state only
                    // after a committed save, so a failed save leaves the previous behaviour in
                    // place.
                    bool saved = LrpsAutomationStorage.SaveEnabled(document, enabled.Value);
                    if (!saved)
                    {
                        window?.AppendStatus(
                            i18n.GetString("LRPS_FileSelectionWindowAutomationSaveFailedStatus"),
                            FileSelectionWindow.LrpsStatusMessageKind.Error);
                        return;
                    }

                    LrpsAutomaticParameterService.HandleSettingChanged(document, enabled.Value);
                    window?.SetAutomationEnabled(enabled.Value);
                    window?.AppendStatus(
                        i18n.GetString(enabled.Value
                            ? "LRPS_FileSelectionWindowAutomationEnabledStatus"
                            : "LRPS_FileSelectionWindowAutomationDisabledStatus"),
                        FileSelectionWindow.LrpsStatusMessageKind.Success);
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);
                    window?.AppendStatus(
                        i18n.GetString("LRPS_FileSelectionWindowAutomationSaveFailedStatus"),
                        FileSelectionWindow.LrpsStatusMessageKind.Error);
                }
                finally
                {
                    // This runs on every path after the operation is entered, including the early
                    // returns, so the window leaves its processing state and the handler forgets
                    // the request.
                    window?.SetProcessingState(false);
                    Clear();
                }
            }
        }

        /// <summary>
        /// Gets the ExternalEvent handler name.
        /// </summary>
        /// <returns>Handler name.</returns>
        public string GetName()
        {
            return "LRPS automatic update external event handler";
        }
    }
}
