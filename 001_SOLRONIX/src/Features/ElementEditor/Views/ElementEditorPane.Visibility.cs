/*
 * Keeps the pane visible only in the working view while remembering whether the user wants it
 * open. _requestedOpen holds that wish. _temporaryHide marks a hide caused by a view change rather
 * than by the user. _wasWorkingView lets EnforceWorkingViewVisibility detect the moment the
 * working view is entered. On leaving the working view the pane is hidden temporarily. On entering
 * it again the pane is re-shown only if the wish is still set.
 */
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.UI.Helpers;
using System;
using System.Windows;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        internal static bool IsRequestedOpen => Instance?._requestedOpen == true;

        public static void ShowPane(UIApplication app)
        {
            if (!SOLRONIXAccess.IsAvailable)
            {
                return;
            }

            if (Instance == null || !ElementEditorContext.IsWorkingView(app))
            {
                return;
            }

            Instance.EnsureDocument(app);
            // The flags are set before Show, so the visibility notification it raises finds them
            // consistent.
            Instance._requestedOpen = true;
            Instance._temporaryHide = false;
            Instance._wasWorkingView = true;
            app.GetDockablePane(PaneId).Show();
            Logger.Write("Element editor opened.");
        }

        public static void TogglePane(UIApplication app)
        {
            if (!SOLRONIXAccess.IsAvailable)
            {
                return;
            }

            if (Instance == null || !ElementEditorContext.IsWorkingView(app))
            {
                Logger.Write(
                    "Element editor not opened: working view is not active.",
                    LogLevel.Warning);
                return;
            }

            Instance.EnsureDocument(app);
            DockablePane pane = app.GetDockablePane(PaneId);
            if (pane.IsShown())
            {
                // Closing through the toggle is a user close, so the wish to keep the pane open is
                // cleared.
                Instance.HidePane(app, temporary: false);
                return;
            }

            Instance._requestedOpen = true;
            Instance._temporaryHide = false;
            Instance._wasWorkingView = true;
            pane.Show();
            Logger.Write("Element editor opened.");
        }

        public static void NotifyPaneVisibilityChanged(DockablePaneId id, bool shown)
        {
            if (Instance == null || id == null || !id.Equals(PaneId))
            {
                return;
            }

            if (shown && !SOLRONIXAccess.IsAvailable)
            {
                // A show event while access is unavailable leaves the flags unchanged.
                return;
            }

            if (shown)
            {
                Instance._requestedOpen = true;
                Instance._temporaryHide = false;
            }
            else if (!Instance._temporaryHide)
            {
                Instance._requestedOpen = false;
            }
        }

        public static void EnforceWorkingViewVisibility(UIApplication app)
        {
            if (Instance == null || app == null)
            {
                return;
            }

            try
            {
                bool available = SOLRONIXAccess.IsAvailable;
                if (available)
                {
                    Instance.EnsureDocument(app);
                }

                bool isWorkingView = available && ElementEditorContext.IsWorkingView(app);
                // Only the transition counts. Example: going from another view into the working
                // view with _requestedOpen true shows the pane. Staying in the working view never
                // re-shows a pane the user closed.
                bool enteredWorkingView = isWorkingView && !Instance._wasWorkingView;
                Instance._wasWorkingView = isWorkingView;
                DockablePane pane = app.GetDockablePane(PaneId);
                if (!isWorkingView)
                {
                    if (pane.IsShown())
                    {
                        // The hide counts as temporary only while access is available; otherwise
                        // it is treated as a close.
                        Instance.HidePane(app, temporary: available);
                    }
                }
                else if (enteredWorkingView && Instance._requestedOpen)
                {
                    ShowPane(app);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Debug);
            }
        }

        private void HidePane(UIApplication app, bool temporary)
        {
            if (app == null)
            {
                return;
            }

            DockablePane pane = app.GetDockablePane(PaneId);
            if (temporary && pane.IsShown())
            {
                // A temporary hide of a visible pane keeps the wish to reopen it.
                _requestedOpen = true;
            }
            if (!temporary)
            {
                _requestedOpen = false;
            }
            // _temporaryHide is true only when a reopen is still wanted, so
            // NotifyPaneVisibilityChanged keeps _requestedOpen on the resulting hide event.
            _temporaryHide = temporary && _requestedOpen;
            if (pane.IsShown())
            {
                pane.Hide();
                Logger.Write(temporary
                    ? "Element editor temporarily hidden due to view change."
                    : "Element editor closed.");
            }
        }
    }
}
