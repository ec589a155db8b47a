/*
 * Checks whether the element editor may act: the active document must be a project shown in a
 * working view, and two document references must refer to the same live document.
 */
using System;
using SOLRONIX.Revit.WorkingViews;
using Document = Autodesk.Revit.DB.Document;
using UIApplication = Autodesk.Revit.UI.UIApplication;

namespace SOLRONIX.Features.ElementEditor.Revit
{
    internal static class ElementEditorContext
    {
        public static bool IsWorkingView(UIApplication app) =>
            app?.ActiveUIDocument?.Document is Document document
            && !document.IsFamilyDocument
            && WorkingViewService.IsWorkingView(app.ActiveUIDocument.ActiveGraphicalView);

        /// <summary>
        /// Two null references count as the same document.
        /// </summary>
        public static bool IsSameDocument(Document left,Document right) =>
            ReferenceEquals(left, right) || (left != null && right != null && left.IsValidObject && right.IsValidObject && left.Equals(right));
    }
}
