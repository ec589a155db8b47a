/*
 * The commands behind the alignment panel's buttons. Each one names its action; the shared base
 * checks that the active view is supported, takes the selected elements of that view and runs
 * AlignmentService in one transaction named after the button. The placeholder fills the empty
 * third slot of a two-button stack and is never enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.Alignment
{
    public abstract class AlignmentCommand : IExternalCommand
    {
        internal abstract AlignmentAction Action { get; }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (IDisposable operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null) return Result.Cancelled;
                try
                {
                    UIDocument uidoc = commandData.Application.ActiveUIDocument;
                    View view = uidoc?.ActiveView;
                    // Arrange also needs a view where tags can be arranged. Drafting views,
                    // legends and sheets pass AlignmentService.SupportsView but fail
                    // ArrangeTagsService.SupportsView, so the Arrange button cancels there.
                    if (uidoc == null || !AlignmentService.SupportsView(view)
                        || (Action == AlignmentAction.Arrange && !ArrangeTagsService.SupportsView(view)))
                        return Result.Cancelled;

                    Document document = uidoc.Document;
                    // Ids whose element no longer resolves in the document are dropped, so the
                    // empty check below counts only live elements.
                    List<ElementId> ids = uidoc.Selection.GetElementIds()
                        .Where(id => document.GetElement(id) != null)
                        .ToList();
                    // Apply has its own minimums: aligning needs two extents, distributing three,
                    // arranging two tags. Those cases reach the zero-moved branch instead.
                    if (ids.Count == 0) return Result.Cancelled;

                    // The transaction takes the translated text of the button key. For example,
                    // Action Left gives "Alignment_Left", which is the key the ribbon uses for
                    // that button.
                    using (var transaction = new Transaction(document, ("Alignment_" + Action).Translate()))
                    {
                        transaction.Start();
                        int moved = AlignmentService.Apply(document, view, ids, Action);
                        // Nothing moved is treated as a no-op. This happens when there are too few
                        // extents, when every offset is below 1e-9, or when fewer than two tags
                        // are selected for Arrange. The transaction is rolled back and the command
                        // reports Cancelled instead of committing an empty change.
                        if (moved == 0)
                        {
                            transaction.RollBack();
                            return Result.Cancelled;
                        }
                        transaction.Commit();
                    }
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Any exception from Revit or from the services is logged twice: first a line
                    // naming the action, then the exception itself. Its message is handed back to
                    // Revit through the ref parameter.
                    Logger.Write("Alignment " + Action + " failed.", LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    message = ex.Message;
                    return Result.Failed;
                }
            }
        }
    }

    /// <summary>
    /// Manual mode is needed because Execute starts and ends its own Transaction. The same
    /// attribute is repeated on every command class.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AlignLeftCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Left; }

    [Transaction(TransactionMode.Manual)]
    public class AlignCenterCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Center; }

    [Transaction(TransactionMode.Manual)]
    public class AlignRightCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Right; }

    [Transaction(TransactionMode.Manual)]
    public class AlignTopCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Top; }

    [Transaction(TransactionMode.Manual)]
    public class AlignMiddleCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Middle; }

    [Transaction(TransactionMode.Manual)]
    public class AlignBottomCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Bottom; }

    [Transaction(TransactionMode.Manual)]
    public class DistributeHorizontallyCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.DistributeHorizontally; }

    [Transaction(TransactionMode.Manual)]
    public class DistributeVerticallyCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.DistributeVertically; }

    [Transaction(TransactionMode.Manual)]
    public class ArrangeTagsCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.Arrange; }

    [Transaction(TransactionMode.Manual)]
    public class UntangleHorizontallyCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.UntangleHorizontally; }

    [Transaction(TransactionMode.Manual)]
    public class UntangleVerticallyCommand : AlignmentCommand { internal override AlignmentAction Action => AlignmentAction.UntangleVertically; }

    /// <summary>Fills an empty stack slot; the ribbon keeps it disabled, so it does nothing.</summary>
    [Transaction(TransactionMode.Manual)]
    public class AlignmentPlaceholderCommand : IExternalCommand
    {
        /// <summary>
        /// It returns Cancelled without reading the document, so running it changes nothing.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return Result.Cancelled;
        }
    }
}
