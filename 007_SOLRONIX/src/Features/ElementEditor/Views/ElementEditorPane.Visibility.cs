/*
 * Keeps the dockable pane shown only in the working view while remembering whether the user wants
 * it open. _requestedOpen records that wish, _temporaryHide marks a hide caused by leaving the
 * working view, and _wasWorkingView detects the moment the working view becomes active again.
 * EnforceWorkingViewVisibility hides the pane when the working view is left and shows it again on
 * return if it was requested. NotifyPaneVisibilityChanged keeps these flags in step with
 * visibility changes reported for the pane.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Export;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        internal static bool IsRequestedOpen => Instance?._requestedOpen == true;

        public static void ShowPane(UIApplication app)
        {
            if (!SOLRONIX.Application.Integration.SOLRONIXAccess.IsAvailable)
                return;

            if (Instance == null || !ElementEditorContext.IsWorkingView(app))
                return;

            Instance.EnsureDocument(app);
            Instance._requestedOpen = true;
            Instance._temporaryHide = false;
            // Marks the working view as already seen, so the next enforcement pass does not treat
            // it as a change.
            Instance._wasWorkingView = true;

            app.GetDockablePane(PaneId).Show();

            Logger.Write("Element editor opened.", LogLevel.Info);
        }

        public static void TogglePane(UIApplication app)
        {
            if (!SOLRONIX.Application.Integration.SOLRONIXAccess.IsAvailable)
                return;

            if (Instance == null || !ElementEditorContext.IsWorkingView(app))
            {
                Logger.Write("Element editor not opened: working view is not active.", LogLevel.Warning);
                return;
            }

            Instance.EnsureDocument(app);
            var pane = app.GetDockablePane(PaneId);

            // A pane that is already shown is closed for good, not temporarily, which clears the
            // open request.
            if (pane.IsShown())
            {
                Instance.HidePane(app, false);
                return;
            }

            Instance._requestedOpen = true;
            Instance._temporaryHide = false;
            Instance._wasWorkingView = true;

            pane.Show();

            Logger.Write("Element editor opened.", LogLevel.Info);
        }

        public static void NotifyPaneVisibilityChanged(DockablePaneId id, bool shown)
        {
            if (Instance == null || id == null || !id.Equals(PaneId))
                return;
            
            if (shown && !SOLRONIX.Application.Integration.SOLRONIXAccess.IsAvailable)
                return;

            // A shown pane always counts as requested. A hide clears the request unless it was a
            // temporary hide.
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
                return;

            try
            {
                var accessAvailable = SOLRONIX.Application.Integration.SOLRONIXAccess.IsAvailable;
                // When access is unavailable, the view is never treated as the working view, and a
                // shown pane is hidden permanently.
                if (accessAvailable)
                    Instance.EnsureDocument(app);

                var isWorkingView = accessAvailable && ElementEditorContext.IsWorkingView(app);
                var workingViewActivated = isWorkingView && !Instance._wasWorkingView;
                Instance._wasWorkingView = isWorkingView;

                var pane = app.GetDockablePane(PaneId);

                if (!isWorkingView)
                {
                    if (pane.IsShown())
                        Instance.HidePane(app, temporary: accessAvailable);

                    return;
                }

                // The pane is shown again only on the transition into the working view, so a pane
                // the user closed there stays closed.
                if (workingViewActivated && Instance._requestedOpen)
                    ShowPane(app);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Debug);
            }
        }

        private void HidePane(UIApplication app, bool temporary)
        {
            if (app == null)
                return;

            var pane = app.GetDockablePane(PaneId);

            // Leaving the working view with the pane shown, with temporary true, sets both
            // _requestedOpen and _temporaryHide to true. A permanent hide sets both to false. A
            // temporary hide of a pane that is already hidden keeps the previous request.
            if (temporary && pane.IsShown())
                _requestedOpen = true;

            if (!temporary)
                _requestedOpen = false;

            _temporaryHide = temporary && _requestedOpen;

            if (pane.IsShown())
            {
                pane.Hide();
                Logger.Write(temporary ? "Element editor temporarily hidden due to view change." : "Element editor closed.", LogLevel.Info);
            }
        }


    }
}
