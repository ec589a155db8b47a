/*
 * Makes every assembly instance that shares the selected instance's type contain all reachable
 * nested sub-components, then checks that nothing else moved. CompleteNestedMembers first
 * snapshots the views tied to those instances through CaptureDocumentation. Inside one transaction
 * it then alternates GetMissingNestedMembers and AddMemberIds until no instance reports a missing
 * element. Afterwards it re-reads the selected instance and requires the set of instances of the
 * resulting type to equal the original set. It restores the original type name if it changed and
 * compares the snapshot. ConfigureFailures attaches DrawingFailures to each transaction here, so
 * warnings are deleted and errors force a rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.AssemblyDrawingGenerator;

internal static class AssemblyDrawingPreparation {
    /// <summary>
    /// Throws AssemblyDrawingException when the instance is missing, completion fails, the instance
    /// set changes or documentation changed. skippedElements receives one localized message per
    /// nested element left outside an assembly. The returned instance is looked up again by
    /// UniqueId after the transaction and checked for null.
    /// </summary>
    internal static AssemblyInstance CompleteNestedMembers(Document document, AssemblyDrawingItem item, ISet<string> skippedElements) {
        if (document.GetElement(item.InstanceUniqueId) is not AssemblyInstance assembly) {
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUnavailable", item.Name);
        }
        // Type id and name are read before any change, so later checks can detect a type switch
        // and the name can be put back.
        var originalTypeId = assembly.GetTypeId();
        var originalName = assembly.AssemblyTypeName;
        var matchingInstances = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().Where(instance => instance.GetTypeId().Equals(originalTypeId)).ToList();
        // Ids are kept as long values, and later loops re-read each element from the document
        // instead of reusing the collected objects.
        var instanceIds = new HashSet<long>(matchingInstances.Select(instance => instance.Id.ToLongValue()));
        // AssemblyDetailViewNumbering can change these dependent notes and dimensions. Capture the complete dependent
        // group of every original documentation element because SetUniqueIds() is not an all-or-nothing operation.
        var viewsToPreserve = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(view => instanceIds.Contains(view.AssociatedAssemblyInstanceId.ToLongValue())).ToList();
        var preservedIdentifiers = CaptureDocumentation(document, viewsToPreserve);
        // Maps each preserved view to its owning instance, so the final check also catches a view
        // that was reassigned, not only one deleted or replaced.
        var owningViewIds = viewsToPreserve.ToDictionary(view => view.Id.ToLongValue(), view => view.AssociatedAssemblyInstanceId.ToLongValue());

        // Fast path: passing null records nothing during the test, and no transaction is opened.
        // If one of three instances lacks a member, all three go through the loop below, and
        // complete ones exit on their first pass.
        if (matchingInstances.All(instance => GetMissingNestedMembers(document, instance, originalName, null).Count == 0)) {
            foreach (var instance in matchingInstances) {
                // Second pass only fills skippedElements; its results are ignored.
                GetMissingNestedMembers(document, instance, originalName, skippedElements);
            }
            return assembly;
        }

        // One transaction covers all instances, so nothing is committed unless every instance
        // completes.
        using (var transaction = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_CompleteMembers"))) {
            transaction.Start();
            ConfigureFailures(transaction);

            foreach (var instance in matchingInstances) {
                var InstanceId = instance.Id;
                // Repeats the search after each addition until nothing is missing. The
                // member-count check below throws when an addition brings no progress, so the loop
                // cannot spin without change.
                while (true) {
                    var missing = GetMissingNestedMembers(document, instance, originalName, null);
                    if (missing.Count == 0) {
                        break;
                    }

                    // Example: with 12 members and 3 missing, the instance must report more than
                    // 12 members after regeneration, or the loop throws.
                    var previousCount = instance.GetMemberIds().Count;
                    Logger.Write($"Assembly drawing preparation: adding {missing.Count} existing nested members to instance {InstanceId.ToLongValue()}.", LogLevel.Debug);
                    // A sub-transaction per attempt lets a failed commit of this addition be
                    // detected on its own.
                    using (var addition = new SubTransaction(document)) {
                        addition.Start();
                        try {
                            instance.AddMemberIds(missing);
                        } catch (Autodesk.Revit.Exceptions.ArgumentException) {
                            // Rolled back before the diagnostics, so their trial additions start
                            // from the state before this attempt.
                            addition.RollBack();
                            // AddMemberIds can poison the parent transaction.
                            try {
                                // A failure inside the diagnostics is only logged, so the
                                // ArgumentException from AddMemberIds is what gets rethrown.
                                LogNestedMemberDiagnostics(document, InstanceId, missing);
                            } catch (Exception diagnosticException) {
                                Logger.Write(diagnosticException, LogLevel.Warning);
                            }
                            throw;
                        }

                        if (addition.Commit() != TransactionStatus.Committed) {
                            throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
                        }
                    }
                    // Regenerates so GetMemberIds and the next search see the added members.
                    document.Regenerate();

                    if (instance.GetMemberIds().Count <= previousCount) {
                        throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
                    }
                }
            }

            // An error turns the commit into a rollback through DrawingFailures, and the resulting
            // status is reported here as an exception.
            if (transaction.Commit() != TransactionStatus.Committed) {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
            }
        }

        // Looked up again after the transaction; a null result throws instead of returning a stale
        // reference.
        assembly = document.GetElement(item.InstanceUniqueId) as AssemblyInstance;
        if (assembly == null) {
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUnavailable", originalName);
        }

        // AssemblyTypeName controls which FamilySymbol is used for new sheet views. Deliberately calculations and
        // autonumbering may need a different scratch type, but the final drawing must publish the original type/view family.
        var completedTypeId = assembly.GetTypeId();
        // Every original instance must still exist, share the selected instance's new type and
        // have nothing missing. This pass also records in skippedElements the elements that remain
        // outside.
        foreach (var instanceId in instanceIds) {
            if (document.GetElement(instanceId.ToElementIdValue()) is not AssemblyInstance transformed ||
                !transformed.GetTypeId().Equals(completedTypeId) ||
                GetMissingNestedMembers(document, transformed, originalName, skippedElements).Count > 0) {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
            }
        }

        // If Revit legitimately moves controlled elements into another Assembly while the selected instance gets
        // additional members, the selected InstanceUniqueId alone does not describe the set that AssemblyViewUtils uses.
        var finalMatchingInstances = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().Where(instance => instance.GetTypeId().Equals(completedTypeId)).ToList();
        // Example: three original instances plus a fourth now of the completed type fail the count
        // test. The same count with one different id fails the membership test.
        if (finalMatchingInstances.Count != instanceIds.Count || finalMatchingInstances.Any(instance => !instanceIds.Contains(instance.Id.ToLongValue()))) {
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
        }

        if (!string.Equals(assembly.AssemblyTypeName, originalName, StringComparison.Ordinal)) {
            // Restoring the name can make the earlier scratch type identical to the original AssemblyType. Names are not
            // unique across element types, so temporarily move the scratch type to an unused name first.
            using (var restoration = new Transaction(document, i18n.GetString("AssemblyDrawingGenerator_CompleteMembers"))) {
                restoration.Start();
                ConfigureFailures(restoration);
                // Skipped when the type did not change; then only the name is set back below.
                if (!completedTypeId.Equals(originalTypeId)) {
                    // The instance's type first gets a GUID name, so the original type can take
                    // its current name without two types sharing it. The instance's type then
                    // receives the original name.
                    if (document.GetElement(originalTypeId) is AssemblyType calculationElement) {
                        var intermediateName = assembly.AssemblyTypeName;
                        assembly.AssemblyTypeName = Guid.NewGuid().ToString();
                        calculationElement.Name = intermediateName;
                    }
                }
                assembly.AssemblyTypeName = originalName;
                if (restoration.Commit() != TransactionStatus.Committed) {
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
                }
            }
        }
        // Each captured id must still resolve to an element with the same UniqueId; a deleted
        // element yields null and fails too.
        foreach (var preserved in preservedIdentifiers) {
            if (document.GetElement(preserved.Key.ToElementIdValue())?.UniqueId != preserved.Value) {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DocumentationChanged", originalName);
            }
        }
        // Each preserved view must still exist and still point to the instance it belonged to
        // before completion.
        foreach (var owner in owningViewIds) {
            if (document.GetElement(owner.Key.ToElementIdValue()) is not View view || !view.AssociatedAssemblyInstanceId.Equals(owner.Value.ToElementIdValue())) {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DocumentationChanged", originalName);
            }
        }
        Logger.Write($"Assembly drawing preparation completed for {matchingInstances.Count} instances and preserved {preservedIdentifiers.Count} documentation elements.", LogLevel.Debug);

        return assembly;
    }

    /// <summary>
    /// Depth-first walk from the current members through FamilyInstance sub-components. Returns
    /// elements that are not members, belong to no assembly or to this one, and that Revit accepts
    /// for this assembly on their own. Non-members are still expanded, so sub-components of a
    /// rejected element are examined as well. The result does not depend on skippedElements; with
    /// null nothing is reported.
    /// </summary>
    private static List<ElementId> GetMissingNestedMembers(Document document, AssemblyInstance assembly, string originalName, ISet<string> skippedElements) {
        var members = new HashSet<ElementId>(assembly.GetMemberIds());
        var visited = new HashSet<ElementId>();
        var missing = new List<ElementId>();
        var pending = new Stack<ElementId>(members);

        while (pending.Count > 0) {
            var id = pending.Pop();
            // visited keeps shared sub-components and cycles from being processed twice.
            if (!visited.Add(id)) {
                continue;
            }

            // Ids that no longer resolve are dropped without a report.
            if (document.GetElement(id) is not { } element) {
                continue;
            }

            // Validity is tested one id at a time, so one rejected candidate does not hide the
            // others. The caller still adds the accepted ids together.
            if (!members.Contains(id) && (element.AssemblyInstanceId.Equals(ElementId.InvalidElementId) || element.AssemblyInstanceId.Equals(assembly.Id)) &&
                AssemblyInstance.AreElementsValidForAssembly(document, new List<ElementId> { id }, assembly.Id)) {
                missing.Add(id);
            } else if (!members.Contains(id) && skippedElements != null) {
                // Only diagnostic: do not change the result of completion or numbering.
                var type = document.GetElement(element.GetTypeId()) as ElementType;
                var message = i18n.GetString("AssemblyDrawingGenerator_SkippedNestedElement", originalName, id.ToLongValue(), element.Category?.Name ?? string.Empty, type?.FamilyName ?? string.Empty, type?.Name ?? string.Empty);
                // Add returns false for a message already recorded, so repeated calls from
                // CompleteNestedMembers log each element once.
                if (skippedElements.Add(message)) {
                    Logger.Write($"Assembly drawing skipped nested element {id.ToLongValue()}: category '{element.Category?.Name}', family '{type?.FamilyName}', type '{type?.Name}', owner {element.AssemblyInstanceId.ToLongValue()}, target assembly {assembly.Id.ToLongValue()}.", LogLevel.Warning);
                }
            }

            // Members, valid candidates and rejected elements all push their sub-components, so
            // the whole nested tree is reached.
            if (element is FamilyInstance family) {
                foreach (var subId in family.GetSubComponentIds()) {
                    pending.Push(subId);
                }
            }
        }

        return missing;
    }

    /// <summary>
    /// Called after a batch AddMemberIds failed and its sub-transaction was rolled back. Logs
    /// details per candidate, the validity test and a trial single addition, and keeps no change.
    /// </summary>
    private static void LogNestedMemberDiagnostics(Document document, ElementId assemblyId, List<ElementId> missing) {
        Logger.Write($"Assembly drawing nested member diagnostics: instance {assemblyId.ToLongValue()}, {missing.Count} candidates. Individual additions are always rolled back; transaction commit is not tested. Rejection can also indicate required companion elements.", LogLevel.Warning);
        foreach (var id in missing) {
            var element = document.GetElement(id);
            if (element == null) {
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: element is unavailable.", LogLevel.Debug);
                continue;
            }

            var type = document.GetElement(element.GetTypeId()) as ElementType;
            var family = element as FamilyInstance;
            Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: category '{element.Category?.Name}' ({element.Category?.Id.ToLongValue()}), family '{type?.FamilyName}', type '{type?.Name}', class '{element.GetType().Name}', parent {family?.SuperComponent?.Id.ToLongValue()}, assembly {element.AssemblyInstanceId.ToLongValue()}.", LogLevel.Debug);

            var candidate = new List<ElementId> { id };
            bool valid = AssemblyInstance.AreElementsValidForAssembly(document, candidate, assemblyId);
            Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AreElementsValidForAssembly={valid} (diagnostic only).", LogLevel.Debug);

            // using var disposes the sub-transaction at the end of each iteration, after the
            // finally block has run.
            using var diagnostic = new SubTransaction(document);
            diagnostic.Start();
            try {
                // AddMemberIds marks the parent transaction failed even when the call throws. The sub-transaction is
                // always rolled back so diagnostics never keep a change.
                var instance = document.GetElement(assemblyId) as AssemblyInstance ?? throw new InvalidOperationException("Assembly instance is unavailable during nested member diagnostics.");
                instance.AddMemberIds(candidate);
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AddMemberIds accepted the individual candidate; commit not tested.", LogLevel.Debug);
            } catch (Autodesk.Revit.Exceptions.ArgumentException exception) {
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AddMemberIds rejected the individual candidate. {exception.Message}", LogLevel.Debug);
            } finally {
                // Only a sub-transaction still started is rolled back; an incomplete rollback
                // throws instead of continuing with a changed document.
                if (diagnostic.GetStatus() == TransactionStatus.Started && diagnostic.RollBack() != TransactionStatus.RolledBack) {
                    throw new InvalidOperationException("Nested member diagnostic rollback did not complete.");
                }
            }
        }
    }

    /// <summary>
    /// Maps element id to UniqueId for each view, every element GetDependentElements reports for
    /// it, every Viewport showing one of the views, and every ScheduleSheetInstance placing one.
    /// The indexer overwrites, so an id reached twice is stored once. An empty view list gives an
    /// empty map.
    /// </summary>
    private static Dictionary<long, string> CaptureDocumentation(Document document, IEnumerable<View> views) {
        var result = new Dictionary<long, string>();
        var viewIds = new HashSet<ElementId>();
        foreach (var view in views) {
            viewIds.Add(view.Id);
            result[view.Id.ToLongValue()] = view.UniqueId;
            foreach (var dependentId in view.GetDependentElements(null)) {
                // Dependents that do not resolve are left out and therefore not checked at the
                // end.
                if (document.GetElement(dependentId) is { } dependent) {
                    result[dependentId.ToLongValue()] = dependent.UniqueId;
                }
            }
        }

        // Placements are found by scanning all viewports, because they are matched to the views by
        // ViewId.
        foreach (var viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(viewport => viewIds.Contains(viewport.ViewId))) {
            result[viewport.Id.ToLongValue()] = viewport.UniqueId;
        }

        foreach (var schedule in new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(schedule => viewIds.Contains(schedule.ScheduleId))) {
            result[schedule.Id.ToLongValue()] = schedule.UniqueId;
        }

        return result;
    }

    /// <summary>
    /// Installs a new DrawingFailures on the transaction. numberedElements only decides which
    /// deleted duplicate-value warnings get a debug line. Clear-after-rollback keeps failures from
    /// a rolled-back transaction from remaining pending.
    /// </summary>
    internal static void ConfigureFailures(Transaction transaction, IEnumerable<ElementId> numberedElements = null) {
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new DrawingFailures(numberedElements));
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// Deletes every warning. Logs errors and document corruption and asks for a rollback. Other
    /// severities are left untouched.
    /// </summary>
    private sealed class DrawingFailures : IFailuresPreprocessor {
        private readonly HashSet<long> _numberedElements;

        internal DrawingFailures(IEnumerable<ElementId> numberedElements) {
            // Null gives an empty set, so no warning counts as expected.
            _numberedElements = new HashSet<long>(numberedElements?.Select(id => id.ToLongValue()) ?? Enumerable.Empty<long>());
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor) {
            var hasUnsolvedProblem = false;
            foreach (var failure in accessor.GetFailureMessages()) {
                var severity = failure.GetSeverity();
                if (severity == FailureSeverity.Warning) {
                    // AssemblyDetailViewNumbering temporarily makes every member Mark equal while keeping each view
                    // identifiable. Free Revit sheets do not expose a sheet-visible/model-visible Mark split, so this
                    // particular warning is expected, is immediately corrected, and is scoped to the Numbering elements.
                    var expectedNumberingWarning = failure.GetFailureDefinitionId().Equals(BuiltInFailures.GeneralFailures.DuplicateValue) && failure.GetFailingElementIds().Any(id => _numberedElements.Contains(id.ToLongValue()));
                    // Deleted whether or not it is expected; the flag only chooses the extra log
                    // line.
                    accessor.DeleteWarning(failure);
                    if (expectedNumberingWarning) {
                        Logger.Write("Assembly drawing numbering dismissed an expected duplicate Mark warning for numbered schedule elements.", LogLevel.Debug);
                    }
                } else if (severity == FailureSeverity.Error || severity == FailureSeverity.DocumentCorruption) {
                    Logger.Write($"Assembly drawing transaction failure: {failure.GetFailureDefinitionId().Guid}, severity {severity}, description '{failure.GetDescriptionText()}'. Failing elements: {string.Join(", ", failure.GetFailingElementIds().Select(id => id.ToLongValue()))}. Additional elements: {string.Join(", ", failure.GetAdditionalElementIds().Select(id => id.ToLongValue()))}.", LogLevel.Error);
                    hasUnsolvedProblem = true;
                }
            }
            // Continue lets the commit proceed once the warnings are removed. Any error returns
            // ProceedWithRollBack, which callers see as a Commit status other than Committed.
            return hasUnsolvedProblem ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
