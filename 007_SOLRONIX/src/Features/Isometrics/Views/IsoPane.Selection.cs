/*
 * Sends highlight and clear requests for the selected spool elements to Revit, and tracks whether
 * a highlight is on. _visualizationRequested records a queued highlight.
 * _clearVisualizationPending records a reset that could not be queued, which
 * ProcessPendingVisualizationClear later applies directly. Two visual-tree helpers support the
 * tree's click handling.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    private static object? GetDataContext(object? source)
    {
        if (source is FrameworkElement element)
            return element.DataContext;
        if (source is FrameworkContentElement contentElement)
            return contentElement.DataContext;
        return null;
    }

    /// <summary>
    /// Walks up the visual tree from child and returns the first T, or null. GetParent throws for
    /// non-visual elements such as text runs, and the walk then stops with null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current is not null)
        {
            if (current is T typed)
                return typed;
            try
            {
                current = VisualTreeHelper.GetParent(current);
            }
            catch
            {
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// The highlight state changes only when Revit queued the request. An empty selection counts as
    /// no highlight.
    /// </summary>
    private void VisualizeSelection()
    {
        if (!CanUseSpoolData)
            return;
        var elements = ViewModel.GetSelectedElements();
        _selectionHandler.SetCommand(IsoRevitEventHandler.Command.SetSelection);
        _selectionHandler.SetCommandElements(elements);
        ExternalEventRequest result = _selectionEvent.Raise();
        Logger.Write($"Iso highlight requested: elements={elements.Count}, externalEvent={result}.", LogLevel.Debug);
        if (result is ExternalEventRequest.Accepted or ExternalEventRequest.Pending)
        {
            _visualizationRequested = elements.Count > 0;
            _clearVisualizationPending = false;
        }
    }

    /// <summary>
    /// Compares by reference. The same count with every previous item still present means no
    /// change, so reordering alone sends nothing.
    /// </summary>
    private void VisualizeSelectionIfChanged(System.Collections.Generic.IList<object> previousSelection)
    {
        var currentSelection = ViewModel.GetSelectedExportItems();
        bool selectionChanged = previousSelection is null
            || previousSelection.Count != currentSelection.Count
            || previousSelection.Any(previous => !currentSelection.Any(current => ReferenceEquals(previous, current)));
        if (selectionChanged)
        {
            VisualizeSelection();
        }
    }

    /// <summary>
    /// Skipped unless a highlight is recorded or force is set; the reset button forces it. If Revit
    /// won't queue the clear, it is left pending for ProcessPendingVisualizationClear.
    /// </summary>
    private void ClearVisualization(bool force = false)
    {
        if (SourceDocument is null || (!force && !_visualizationRequested))
            return;

        _selectionHandler.SetCommand(IsoRevitEventHandler.Command.ClearSelection);
        ExternalEventRequest result = _selectionEvent.Raise();
        Logger.Write($"Iso highlight reset requested: externalEvent={result}.", LogLevel.Debug);
        if (result is ExternalEventRequest.Accepted or ExternalEventRequest.Pending)
        {
            _visualizationRequested = false;
            _clearVisualizationPending = false;
        }
        else
        {
            _clearVisualizationPending = true;
        }
    }

    /// <summary>
    /// Applies a pending reset directly, only for the bound document's active graphical view. On
    /// failure the flags stay set and the error is logged at debug level, so a later call tries
    /// again.
    /// </summary>
    public static void ProcessPendingVisualizationClear(UIApplication? uiApplication)
    {
        IsoPane? instance = Instance;
        UIDocument? uiDocument = uiApplication?.ActiveUIDocument;
        Document? document = uiDocument?.Document;
        Autodesk.Revit.DB.View? view = uiDocument?.ActiveGraphicalView;
        if (instance is null || !instance._clearVisualizationPending
            || document is null || view is null || !IsoRequestContext.IsSameDocument(instance.SourceDocument, document))
            return;
        try
        {
            Logger.Write("Running deferred Iso highlight reset.", LogLevel.Debug);
            WorkingViewSelectionVisualizer.Apply(document, view);
            instance._clearVisualizationPending = false;
            instance._visualizationRequested = false;
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
        }
    }
}
