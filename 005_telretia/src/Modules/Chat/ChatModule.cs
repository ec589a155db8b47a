/*
 * Forwards host application events to ChatRevitContext: idle time processes pending work, failure
 * processing records failures, and a closing document clears that document's failure history.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.Chat
{
    internal sealed class ChatModule : TelretiaModule
    {
        internal override int Order
        {
            get { return 10; }
        }

        internal override void OnIdling(UIApplication application)
        {
            ChatRevitContext.ProcessPending(application);
        }

        internal override void OnFailuresProcessing(FailuresProcessingEventArgs e)
        {
            ChatRevitContext.RecordFailures(e);
        }

        internal override void OnDocumentClosing(Autodesk.Revit.DB.Document document)
        {
            ChatRevitContext.ClearFailureHistory(document);
        }

        internal override void Shutdown()
        {
            // On shutdown the failure history is cleared with null rather than with a specific
            // document.
            ChatRevitContext.ClearFailureHistory(null);
        }
    }
}
