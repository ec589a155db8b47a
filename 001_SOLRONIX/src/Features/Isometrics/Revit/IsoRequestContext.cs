/*
 * Ties a long-running pane request to the document and revision it started on, so later steps can
 * check that the request still applies before touching the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Features.Isometrics.Views;
using SOLRONIX.Revit.WorkingViews;

namespace SOLRONIX.Features.Isometrics.Revit
{
    /// <summary>Snapshot of the active document and state that owns a long-running pane request.</summary>
    internal sealed class IsoRequestContext
    {
        internal Document Document { get; }
        internal long Revision { get; }

        internal IsoRequestContext(Document document, long revision)
        {
            Document = document;
            Revision = revision;
        }

        /// <summary>
        /// True only while the captured document is valid, the pane's revision has not moved on and
        /// the pane still holds the same document.
        /// </summary>
        internal bool IsCurrent(IsoPane pane)
        {
            return Document?.IsValidObject == true &&
                   Revision == pane.DocumentRevision &&
                   IsSameDocument(Document, pane.SourceDocument);
        }

        internal bool CanExecute(IsoPane pane, UIApplication app, bool requireWorkingView)
        {
            var uiDocument = app?.ActiveUIDocument;
            // Also requires the captured document to be the active one in Revit; the working-view
            // check runs only when requested.
            if (!IsCurrent(pane) || !IsSameDocument(Document, uiDocument?.Document))
                return false;

            return !requireWorkingView ||
                   WorkingViewService.IsWorkingView(uiDocument.ActiveGraphicalView);
        }

        internal bool Contains(IEnumerable<Element> elements)
        {
            // A null or empty collection counts as contained; one null, invalid or foreign element
            // makes it false.
            return elements == null ||
                   elements.All(element => element?.IsValidObject == true && IsSameDocument(Document, element.Document));
        }

        internal static bool IsSameDocument(Document left, Document right)
        {
            // Two nulls count as the same; otherwise both documents must be valid before Equals is
            // called.
            if (ReferenceEquals(left, right))
                return true;

            return left != null && right != null && left.IsValidObject && right.IsValidObject && left.Equals(right);
        }
    }
}
