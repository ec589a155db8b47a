/*
 * Guards deferred work against running on the wrong document. IsOpen checks that a captured
 * document object is still valid, and IsSame compares two live documents. GetActive combines both
 * checks against the current active document and returns the origin, or null after logging why the
 * operation named by the caller was skipped.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace telretia.Core;

/// <summary>
/// Identifies a live Revit document object using Revit object identity.
/// </summary>
internal static class DocumentOrigin
{
    /// <summary>
    /// Determines whether both references identify the same live Revit document.
    /// </summary>
    internal static bool IsSame(Document first, Document second)
    {
        try
        {
            // IsValidObject turns false once a document is closed, so a closed document never
            // matches anything, not even itself. Any exception also counts as not the same.
            return first != null
                && second != null
                && first.IsValidObject
                && second.IsValidObject
                && (ReferenceEquals(first, second) || first.Equals(second));
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// Determines whether the originating document object is still open.
    /// </summary>
    internal static bool IsOpen(Document document)
    {
        try
        {
            return document != null && document.IsValidObject;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// Returns the originating document only when it is still active.
    /// </summary>
    internal static Document GetActive(
        UIApplication application,
        Document origin,
        string operation)
    {
        if (!IsOpen(origin))
        {
            Logger.Write(
                operation + " was skipped because its document is no longer open.",
                LogLevel.Warning);
            return null;
        }

        // A null application or a missing UI document yields null here, which IsSame treats as a
        // mismatch.
        var activeDocument = application?.ActiveUIDocument?.Document;
        if (!IsSame(origin, activeDocument))
        {
            Logger.Write(
                operation + " was skipped because its document '" + origin.Title
                    + "' is no longer the active document.",
                LogLevel.Warning);
            return null;
        }

        return origin;
    }
}
