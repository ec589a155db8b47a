/*
 * Plugs the dialog handler into the add-in's module lifecycle. Runtime start sets up the
 * screenshot trigger, session start begins the catalog, and dialog and failure events are passed
 * straight to DialogHandler. Stopping happens in stages: RequestStop signals only the trigger,
 * IsStopped turns true once both trigger and catalog report stopped, and Shutdown then disposes
 * the trigger.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;

namespace telretia.Modules.DialogHandler;

internal sealed class DialogHandlerModule : TelretiaModule
{
    internal override int Order => 110;

    internal override bool SupportsUnattendedRun => true;

    internal override void StartRuntime(UIControlledApplication application)
    {
        // Asks the trigger not to show a task dialog on success, which would be one more dialog in
        // an unattended run.
        DialogScreenshotTrigger.Initialize(suppressSuccessTaskDialog: true);
    }

    internal override void StartSession(UIApplication application)
    {
        DialogCatalog.Start();
    }

    internal override void RequestStop()
    {
        DialogScreenshotTrigger.RequestStop();
    }

    internal override bool IsStopped
    {
        get
        {
            // Both must report stopped, because the catalog is never told to stop here and may
            // still be finishing its own work.
            return DialogScreenshotTrigger.IsStopped
                && DialogCatalog.IsStopped;
        }
    }

    internal override void OnDialogBoxShowing(DialogBoxShowingEventArgs e)
    {
        DialogHandler.HandleDialogBoxShowing(e);
    }

    internal override void OnFailuresProcessing(FailuresProcessingEventArgs e)
    {
        DialogHandler.HandleFailuresProcessing(e);
    }

    internal override void Shutdown()
    {
        DialogScreenshotTrigger.Dispose();
    }
}
