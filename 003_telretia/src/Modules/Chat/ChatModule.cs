/*
 * Connects chat to host events through ChatRevitContext: idling calls ProcessPending, failure
 * processing calls RecordFailures, and document closing and shutdown call ClearFailureHistory,
 * with null at shutdown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace telretia.Modules.Chat;

internal sealed class ChatModule : Core.TelretiaModule
{
    internal override int Order => 10;

    internal override void OnIdling(UIApplication application)
    {
        ChatRevitContext.ProcessPending(application);
    }

    internal override void OnFailuresProcessing(FailuresProcessingEventArgs e)
    {
        ChatRevitContext.RecordFailures(e);
    }

    internal override void OnDocumentClosing(Document document)
    {
        ChatRevitContext.ClearFailureHistory(document);
    }

    internal override void Shutdown()
    {
        ChatRevitContext.ClearFailureHistory(null);
    }
}
