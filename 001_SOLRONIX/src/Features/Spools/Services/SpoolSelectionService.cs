/*
 * Lets the user pick one element of the known spools and resolves it to its sub-spool or spool. It
 * also replaces the Revit selection with a list of elements and passes elements to the
 * working-view visualizer for the active graphical view. PickSpool rebuilds its id lookups on
 * every call and hands the id set to SpoolSelectionFilter, so only spool members can be picked.
 * All three methods log and return instead of throwing when the UI document is missing or a Revit
 * call fails.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Revit.WorkingViews.Visualization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.Spools.Services
{
    internal static class SpoolSelectionService
    {
        /// <summary>
        /// Lässt den Benutzer direkt ein Element im aktiven View wählen. 
        /// Ermittelt den SubSpoolElement- bzw. SpoolElement-Eintrag anhand der referenzierten Revit-Elemente.
        /// Gehört das gewählte Element zu einem SubSpool, wird dieser zurückgegeben, sonst der SpoolElement.
        /// </summary>
        public static object PickSpool(UIApplication uiapp, IEnumerable<SpoolElement> spoolElements)
        {
            UIDocument uidoc = uiapp?.ActiveUIDocument;
            Document doc = uidoc?.Document;

            if (uidoc == null || doc == null || spoolElements == null)
                return null;

            try
            {
                // Every element of a spool and of its sub-spools goes into the pick set. Sub-spool
                // elements also map to their parent spool, so the spool lookup covers both. When
                // an element id appears in more than one spool, the spool enumerated last wins.
                var allSpoolElementIds = new HashSet<ElementId>();
                var spoolElementLookup = new Dictionary<ElementId, SpoolElement>();
                var subSpoolElementLookup = new Dictionary<ElementId, SubSpoolElement>();

                foreach (var spool in spoolElements)
                {
                    foreach (Element el in spool.Elements)
                    {
                        allSpoolElementIds.Add(el.Id);
                        spoolElementLookup[el.Id] = spool;
                    }

                    foreach (var subSpool in spool.SubSpools)
                    {
                        foreach (Element el in subSpool.Elements)
                        {
                            allSpoolElementIds.Add(el.Id);
                            spoolElementLookup[el.Id] = spool;
                            subSpoolElementLookup[el.Id] = subSpool;
                        }
                    }
                }

                // PickObject blocks until the user picks or presses Esc. Cancelling throws the
                // OperationCanceledException handled below, and the method then returns null.
                Reference refPicked = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new SpoolSelectionFilter(allSpoolElementIds),
                    LocalizationService.GetString("Selection_PickSpoolElement"));


                if (refPicked == null)
                    return null;

                ElementId pickedId = refPicked.ElementId;

                // The sub-spool match is checked first, so an element inside a sub-spool yields
                // that SubSpoolElement, and only elements outside every sub-spool yield the
                // SpoolElement.
                SubSpoolElement matchingSubSpool = subSpoolElementLookup.ContainsKey(pickedId) ? subSpoolElementLookup[pickedId] : null;
                SpoolElement matchingSpoolElement = spoolElementLookup.ContainsKey(pickedId) ? spoolElementLookup[pickedId] : null;

                if (matchingSubSpool != null)
                    return matchingSubSpool;

                if (matchingSpoolElement != null)
                    return matchingSpoolElement;

                Logger.Write("No matching SpoolElement found.", LogLevel.Warning);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Logger.Write("User selection canceled.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
            return null;
        }

        /// <summary>
        /// Diese Methode wählt die angegebenen Elemente im Revit-Modell aus.
        /// Die aktuelle Auswahl wird dabei vollständig ersetzt.
        /// </summary>
        public static void SelectElements(UIApplication uiapp, IList<Element> elements)
        {
            if (uiapp == null)
            {
                Logger.Write("UIApplication is null", LogLevel.Error);
                return;
            }

            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null)
            {
                Logger.Write("ActiveUIDocument is null", LogLevel.Error);
                return;
            }

            // Null entries are dropped; if nothing remains, the current Revit selection is left
            // untouched and only a warning is logged.
            ICollection<ElementId> elementIds = elements.Where(e => e != null).Select(e => e.Id).ToList();

            if (elementIds.Count == 0)
            {
                Logger.Write("No valid elements to select found.", LogLevel.Warning);
                return;
            }

            try
            {
                uidoc.Selection.SetElementIds(elementIds);
                // The count is logged only when SetElementIds returns without throwing.
                Logger.Write($"Selected: {elementIds.Count} elements.");
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Visualizes the selection of pipe elements in the given Revit document.
        /// </summary>
        /// <param name="app">The UIApplication object representing the Revit application.</param>
        /// <param name="elements">The list of Element objects to visualize.</param>
        public static void VisualizeSelection(UIApplication app, List<Element> elements)
        {
            var uidoc = app?.ActiveUIDocument;
            var doc = uidoc?.Document;
            var view = uidoc?.ActiveGraphicalView;
            // Without a document or an active graphical view nothing is drawn. A null element list
            // is not rejected; it is logged as a clear request and passed on as null.
            if (doc == null || view == null) return;

            Logger.Write($"Updating Iso visualization. Clear={elements == null}, Elements={elements?.Count ?? 0}.", LogLevel.Debug);

            // Iso view visualization is delegated to the shared working-view render service.
            WorkingViewSelectionVisualizer.Apply(doc, view, elements);
        }
    }
}
