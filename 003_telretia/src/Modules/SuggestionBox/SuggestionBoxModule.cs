/*
 * Passes the document opening, opened and shutdown events of the module lifecycle to
 * SuggestionBoxService, along with the type of the document being opened.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using telretia.Core;

namespace telretia.Modules.SuggestionBox;

internal sealed class SuggestionBoxModule : TelretiaModule
{
    internal override int Order => 120;

    internal override void OnDocumentOpening(DocumentOpeningEventArgs e)
    {
        SuggestionBoxService.OnDocumentOpening(e.DocumentType);
    }

    internal override void OnDocumentOpened(DocumentOpenedEventArgs e)
    {
        SuggestionBoxService.OnDocumentOpened();
    }

    internal override void Shutdown()
    {
        SuggestionBoxService.Shutdown();
    }
}
