/*
 * Passes Revit session events on to StartPageHost. Session start and settings changes both call
 * Update, idling and opened documents are forwarded with their application or document, and
 * shutdown stops the host.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.StartPage
{
    /// <summary>The Start Page module: passes session start, settings changes, idling, opened documents and shutdown on to the start page host.</summary>
    internal sealed class StartPageModule : TelretiaModule
    {
        internal override int Order { get { return 140; } }

        internal override void StartSession(UIApplication application)
        {
            StartPageHost.Update();
        }

        internal override void OnSettingsChanged()
        {
            StartPageHost.Update();
        }

        internal override void OnIdling(UIApplication application)
        {
            StartPageHost.OnIdling(application);
        }

        internal override void OnDocumentOpened(DocumentOpenedEventArgs e)
        {
            StartPageHost.RecordOpened(e.Document);
        }

        internal override void Shutdown()
        {
            StartPageHost.Stop();
        }
    }
}
