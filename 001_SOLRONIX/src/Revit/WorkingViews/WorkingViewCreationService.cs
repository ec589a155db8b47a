/*
 * Creates the working view inside one transaction. It picks a 3D view family type, creates an
 * isometric view with the working view name and detaches any template along with its filters. It
 * then applies the appearance defaults, adds the filters, deletes a leftover template with the
 * derived name and records the view through DocumentDataStore. Only after a successful commit is
 * the view made active. Any failure returns null, with a rollback if the transaction is still
 * open, so callers must check for null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.Filters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews
{
    internal static class WorkingViewCreationService
    {
        public static View3D CreateAndActivate(UIDocument uiDoc)
        {
            Document doc = uiDoc.Document;
            View3D newView3D = null;

            // The first 3D view family type found is used. Without one, null is returned before
            // any transaction is opened.
            ViewFamilyType viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);

            if (viewFamilyType == null)
            {
                Logger.Write("No valid ViewFamilyType for 3D views found", LogLevel.Error);
                return null;
            }

            Logger.Write("Creating working view...", LogLevel.Info);

            using (Transaction t = new Transaction(doc, "SOLRONIX - Create Working View"))
            {
                try
                {
                    t.Start();

                    // Create view and rename it
                    Logger.Write("Creating and renaming 3D view", LogLevel.Debug);
                    newView3D = View3D.CreateIsometric(doc, viewFamilyType.Id);
                    // The name setter throws if another view already uses this name; the catch
                    // then rolls back and returns null.
                    newView3D.Name = WorkingViewService.WorkingViewName;

                    // Remove view template and filters, if present
                    Logger.Write("Removing view template and filters, if present", LogLevel.Debug);
                    // Filters are cleared only when a template had been assigned, and the template
                    // is detached before its filters are removed.
                    if (newView3D.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        newView3D.ViewTemplateId = ElementId.InvalidElementId;
                        ICollection<ElementId> existingFilterIds = newView3D.GetFilters();
                        foreach (ElementId filterId in existingFilterIds)
                        {
                            newView3D.RemoveFilter(filterId);
                        }
                    }

                    // Apply defaults: needs view to be in document
                    WorkingViewAppearance.ApplyDefaults(newView3D);

                    // Create filters
                    Logger.Write("Creating filters...", LogLevel.Debug);
                    // SplitPointFilter and DefaultFilter are attached here. Their enabled state is
                    // set further down, after the old template is removed.
                    WorkingViewFilterService.AddOrCreate(doc, newView3D, WorkingViewFilter.SplitPointFilter);
                    WorkingViewFilterService.AddOrCreate(doc, newView3D, WorkingViewFilter.DefaultFilter);

                    // Remove existing template from old SOLRONIX version
                    Logger.Write("Removing old SOLRONIX view template, if present", LogLevel.Debug);
                    string templateName = WorkingViewService.WorkingViewName + "-TEMPLATE";
                    // This name match ignores case, unlike the working view lookup in
                    // WorkingViewService, which compares names exactly.
                    View existingTemplate = new FilteredElementCollector(doc)
                        .OfClass(typeof(View))
                        .Cast<View>()
                        .FirstOrDefault(v => v.IsTemplate && v.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                    if (existingTemplate != null)
                    {
                        doc.Delete(existingTemplate.Id);
                    }

                    // Disable the filters by default
                    Logger.Write("Disabling filters", LogLevel.Debug);
                    // SetEnabled for SplitPointFilter runs after SetSpecialFiltersEnabled, so its
                    // arguments are the last applied to that filter.
                    WorkingViewFilterService.SetSpecialFiltersEnabled(doc, newView3D, false, false);
                    WorkingViewFilterService.SetEnabled(doc, newView3D, WorkingViewFilter.SplitPointFilter, true, false);

                    // Storing happens inside the transaction, so a failure throws into the catch,
                    // which also rolls back the new view.
                    if (!DocumentDataStore.SetWorkingView(doc, newView3D))
                    {
                        throw new InvalidOperationException("Could not store the working view identifier.");
                    }

                    // The stored working view was written in this uncommitted transaction.
                    // DocumentDataStore.Invalidate is called for the document before null is
                    // returned.
                    if (t.Commit() != TransactionStatus.Committed)
                    {
                        DocumentDataStore.Invalidate(doc);
                        Logger.Write("Working view was not created because the transaction did not commit.", LogLevel.Error);
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(ex, LogLevel.Error);

                    // Rollback runs only while the transaction is still started; after a commit
                    // attempt, or if Start itself failed, there is nothing to undo.
                    if (t.GetStatus() == TransactionStatus.Started)
                    {
                        t.RollBack();
                    }
                    return null;
                }

                try
                {
                    // Activation sits outside the transaction's try block. A failure here only
                    // logs a warning, and the committed view is still returned.
                    uiDoc.ActiveView = newView3D;
                }
                catch (Exception ex)
                {
                    Logger.WriteException("Activate the created working view", ex, LogLevel.Warning);
                }

                Logger.Write("Working view created.", LogLevel.Info);
                return newView3D;
            }
        }
    }
}
