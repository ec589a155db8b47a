/*
 * Passes host notifications on to the isometric and element editor panes from one place, so event
 * handlers need only this object. Working-view visibility is enforced on every view change and
 * idle tick whatever the access state, while isometric view updates and selection refresh run only
 * when the feature is available.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.ElementEditor.Views;
using SOLRONIX.Features.Isometrics.Views;

namespace SOLRONIX.Application.Panes
{
    internal sealed class DockPaneCoordinator
    {
        public void NotifyVisibilityChanged(DockablePaneId paneId, bool isShown)
        {
            IsoPane.NotifyPaneVisibilityChanged(paneId, isShown);
            ElementEditorPane.NotifyPaneVisibilityChanged(paneId, isShown);
        }

        public void NotifyViewChanged(UIApplication uiApp)
        {
            if (SOLRONIXAccess.IsAvailable)
            {
                IsoPane.NotifyViewChanged(uiApp);
            }
            EnforceWorkingViewVisibility(uiApp);
        }

        /// <summary>
        /// Visibility enforcement and the pending visualization clear run before the access check,
        /// so they still happen while the feature is unavailable.
        /// </summary>
        public void ProcessIdle(UIApplication uiApp)
        {
            EnforceWorkingViewVisibility(uiApp);
            IsoPane.ProcessPendingVisualizationClear(uiApp);
            if (!SOLRONIXAccess.IsAvailable)
            {
                return;
            }
            ElementEditorPane.RefreshCurrentSelectionInfo(uiApp);
        }

        public void NotifyDocumentChanged(Document document)
        {
            ElementEditorPane.NotifyDocumentChanged(document);
            IsoPane.NotifyDocumentChanged(document);
        }

        public void NotifyDocumentClosing(Document document)
        {
            ElementEditorPane.NotifyDocumentClosing(document);
            IsoPane.NotifyDocumentClosing(document);
        }

        public void HideIsoPane()
        {
            IsoPane.CloseWindow();
        }

        /// <summary>
        /// Only the element editor pane is shut down here; the runtime's Stop shuts down the
        /// isometric pane itself.
        /// </summary>
        public void Shutdown()
        {
            ElementEditorPane.Shutdown();
        }

        internal static void EnforceWorkingViewVisibility(UIApplication uiApp)
        {
            IsoPane.EnforceWorkingViewVisibility(uiApp);
            ElementEditorPane.EnforceWorkingViewVisibility(uiApp);
        }
    }
}
