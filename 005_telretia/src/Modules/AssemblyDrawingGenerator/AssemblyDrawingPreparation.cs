/*
 * Adds missing nested family sub-components to every instance of an assembly's type, then checks
 * that the instance set, the type and the documentation tied to those instances came through
 * intact. CompleteNestedMembers first records the instances, their associated views and each
 * view's documentation elements, and returns early if nothing is missing. Otherwise it adds
 * members inside one transaction, one sub-transaction per round, rescanning after each round until
 * no candidates remain. GetMissingNestedMembers does the scanning and, when given a set, records
 * skipped elements as localized warnings. ConfigureFailures attaches DrawingFailures, which
 * deletes warnings and turns any error into a rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.AssemblyDrawingGenerator;
/// <summary>
/// Completes the nested members of an assembly while preserving its associated documentation.
/// </summary>
internal static class AssemblyDrawingPreparation
{
    /// <summary>
    /// Returns the assembly looked up again by UniqueId after completion. Throws
    /// AssemblyDrawingException when the assembly is gone, a commit fails, the instance set or type
    /// drifts, or documentation changed. skippedElements is filled only on the early-return path or
    /// during the final verification pass.
    /// </summary>
    internal static AssemblyInstance CompleteNestedMembers(
        Document document,
        AssemblyDrawingItem item,
        ISet<string> skippedElements)
    {
        AssemblyInstance assembly = document.GetElement(item.InstanceUniqueId) as AssemblyInstance
            ?? throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUnavailable", item.Name);

        // Every instance of the same assembly type is completed. Candidates are gathered via transitive
        // traversal, because an unassembled parent can hide an assembled child from FamilyInstance.GetSubComponentIds().
        ElementId originalTypeId = assembly.GetTypeId();
        string originalName = assembly.AssemblyTypeName;
        List<AssemblyInstance> sameTypeInstances = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
            .Where(instance => instance.GetTypeId().Equals(originalTypeId)).ToList();
        // Ids are kept as long values so they can be compared against elements fetched again after
        // the transaction.
        HashSet<long> instanceIds = new(sameTypeInstances.Select(instance => instance.Id.ToLongValue()));
        // Views whose associated assembly is any instance of the type, not only the requested one.
        List<View> viewsBefore = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(view => instanceIds.Contains(view.AssociatedAssemblyInstanceId.ToLongValue())).ToList();
        Dictionary<long, string> documentationIds = CaptureDocumentation(document, viewsBefore);
        // Maps each associated view to its owning instance so ownership can be checked after
        // renaming.
        Dictionary<long, long> associatedViewOwners = viewsBefore.ToDictionary(view => view.Id.ToLongValue(), view => view.AssociatedAssemblyInstanceId.ToLongValue());
        // This scan passes null so no warnings are gathered. Only when nothing is missing anywhere
        // does the second scan run with skippedElements, reporting ineligible elements without
        // opening a transaction.
        if (sameTypeInstances.All(instance => GetMissingNestedMembers(document, instance, originalName, null).Count == 0))
        {
            foreach (AssemblyInstance instance in sameTypeInstances)
            {
                _ = GetMissingNestedMembers(document, instance, originalName, skippedElements);
            }

            return assembly;
        }

        using Transaction transaction = new(document, i18n.GetString("AssemblyDrawingGenerator_CompleteMembers"));
        transaction.Start();
        // Called without numbered elements, so every warning is deleted and any error rolls the
        // transaction back.
        ConfigureFailures(transaction);

        foreach (AssemblyInstance instance in sameTypeInstances)
        {
            ElementId instanceId = instance.Id;
            // Repeats because members added in one round can expose further candidates on the
            // rescan. The check after regeneration requires the member count to grow each round,
            // so the loop cannot spin forever.
            while (true)
            {
                List<ElementId> missing = GetMissingNestedMembers(document, instance, originalName, null);
                if (missing.Count == 0)
                {
                    break;
                }

                int beforeCount = instance.GetMemberIds().Count;
                Logger.Write(
                    $"Assembly drawing preparation: adding {missing.Count} existing nested members to instance {instanceId.ToLongValue()}.",
                    LogLevel.Debug);
                using SubTransaction subTransaction = new(document);
                // The batch runs in a sub-transaction so a rejected AddMemberIds can be rolled
                // back alone, leaving the outer transaction open for the per-candidate
                // diagnostics.
                subTransaction.Start();
                try
                {
                    instance.AddMemberIds(missing);
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    subTransaction.RollBack();
                    try
                    {
                        LogNestedMemberDiagnostics(document, instanceId, missing);
                    }
                    catch (Exception diagnosticException)
                    {
                        // Diagnostics must never mask the original rejection.
                        Logger.Write(diagnosticException, LogLevel.Warning);
                    }

                    // Rethrows the original rejection after diagnostics, even if the diagnostics
                    // themselves failed.
                    throw;
                }

                if (subTransaction.Commit() != TransactionStatus.Committed)
                {
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
                }

                // Regenerate before the next scan.
                document.Regenerate();
                if (instance.GetMemberIds().Count <= beforeCount)
                {
                    // The preparation must always make progress.
                    throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
                }
            }
        }

        if (transaction.Commit() != TransactionStatus.Committed)
        {
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_NestedMembersInvalid", originalName);
        }

        // Fetched again by UniqueId because adding members can move the instance to a different
        // assembly type.
        assembly = document.GetElement(item.InstanceUniqueId) as AssemblyInstance
            ?? throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUnavailable", originalName);
        ElementId completedTypeId = assembly.GetTypeId();
        // Every original instance must still exist, share the completed type and have nothing
        // missing. This scan passes skippedElements, so ineligible elements are reported here.
        foreach (long instanceIdValue in instanceIds)
        {
            if (document.GetElement(instanceIdValue.ToElementIdValue()) is not AssemblyInstance completedInstance ||
                !completedInstance.GetTypeId().Equals(completedTypeId) ||
                GetMissingNestedMembers(document, completedInstance, originalName, skippedElements).Count != 0)
            {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
            }
        }

        List<AssemblyInstance> completedInstances = new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()
            .Where(instance => instance.GetTypeId().Equals(completedTypeId)).ToList();
        // No other instance may have joined the completed type: both the count and the exact ids
        // must match the original set.
        if (completedInstances.Count != instanceIds.Count ||
            completedInstances.Any(instance => !instanceIds.Contains(instance.Id.ToLongValue())))
        {
            throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
        }

        // Completing members can change the assembly type name. If a separate type was created, the original
        // type takes the completed name after the instance is moved to a temporary name; the instance then
        // gets the original name back.
        if (!string.Equals(assembly.AssemblyTypeName, originalName, StringComparison.Ordinal))
        {
            using Transaction nameTransaction = new(document, i18n.GetString("AssemblyDrawingGenerator_CompleteMembers"));
            nameTransaction.Start();
            ConfigureFailures(nameTransaction);
            // Example: original type "A" (id 10) becomes type "A 2" (id 20) after completion. The
            // instance's type is set to a GUID name, type 10 is renamed "A 2", then type 20 is
            // renamed "A". The temporary name avoids two types holding "A 2" at once.
            if (!completedTypeId.Equals(originalTypeId) && document.GetElement(originalTypeId) is AssemblyType originalType)
            {
                string completedName = assembly.AssemblyTypeName;
                assembly.AssemblyTypeName = Guid.NewGuid().ToString();
                originalType.Name = completedName;
            }

            // When completion kept the same type, only the name is restored.
            assembly.AssemblyTypeName = originalName;
            if (nameTransaction.Commit() != TransactionStatus.Committed)
            {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_AssemblyUpdateMismatch", originalName);
            }
        }

        // Each captured element id must still resolve to the same UniqueId; a deleted element or a
        // reused id fails this check.
        foreach (KeyValuePair<long, string> expected in documentationIds)
        {
            if (document.GetElement(expected.Key.ToElementIdValue())?.UniqueId != expected.Value)
            {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DocumentationChanged", originalName);
            }
        }
        // Every associated view must still exist and point at the same instance it did before
        // completion.
        foreach (KeyValuePair<long, long> expected in associatedViewOwners)
        {
            if (document.GetElement(expected.Key.ToElementIdValue()) is not View view ||
                !view.AssociatedAssemblyInstanceId.Equals(expected.Value.ToElementIdValue()))
            {
                throw new AssemblyDrawingException("AssemblyDrawingGenerator_DocumentationChanged", originalName);
            }
        }

        Logger.Write(
            $"Assembly drawing preparation completed for {sameTypeInstances.Count} instances and preserved {documentationIds.Count} documentation elements.",
            LogLevel.Debug);
        return assembly;
    }

    /// <summary>
    /// Walks depth-first from the current members through FamilyInstance sub-components. Members
    /// themselves are never reported, only descendants that are not members. The visited set stops
    /// repeats if a sub-component is reached twice. An element that no longer resolves is dropped
    /// and not descended into.
    /// </summary>
    private static List<ElementId> GetMissingNestedMembers(Document document, AssemblyInstance assembly, string originalName, ISet<string> skippedElements)
    {
        HashSet<ElementId> owned = new(assembly.GetMemberIds());
        HashSet<ElementId> visited = [];
        List<ElementId> missing = [];
        Stack<ElementId> stack = new(owned);
        while (stack.Count > 0)
        {
            ElementId id = stack.Pop();
            if (!visited.Add(id))
            {
                continue;
            }

            if (document.GetElement(id) is Element element)
            {
                if (!owned.Contains(id))
                {
                    // Counts as a candidate if it has no assembly or already points at this
                    // assembly while absent from the member list.
                    bool unassigned = element.AssemblyInstanceId.Equals(ElementId.InvalidElementId) || element.AssemblyInstanceId.Equals(assembly.Id);
                    // Validity is checked one element at a time, so a candidate that depends on a
                    // companion element may pass here yet be rejected by AddMemberIds.
                    if (unassigned && AssemblyInstance.AreElementsValidForAssembly(document, [id], assembly.Id))
                    {
                        missing.Add(id);
                    }
                    else if (skippedElements is not null)
                    {
                        ElementType elementType = document.GetElement(element.GetTypeId()) as ElementType;
                        string warning = i18n.GetString("AssemblyDrawingGenerator_SkippedNestedElement", originalName, id.ToLongValue(), element.Category?.Name ?? string.Empty, elementType?.FamilyName ?? string.Empty, elementType?.Name ?? string.Empty);
                        // Warnings are deduplicated by text, which includes the element id, so
                        // repeated scans log each skipped element once.
                        if (skippedElements.Add(warning))
                        {
                            Logger.Write($"Assembly drawing skipped nested element {id.ToLongValue()}: category '{element.Category?.Name}', family '{elementType?.FamilyName}', type '{elementType?.Name}', owner {element.AssemblyInstanceId.ToLongValue()}, target assembly {assembly.Id.ToLongValue()}.", LogLevel.Warning);
                        }
                    }
                }

                // Descends even through skipped or ineligible parents, so an eligible child
                // beneath an excluded parent is still found.
                if (element is FamilyInstance family)
                {
                    foreach (ElementId subId in family.GetSubComponentIds())
                    {
                        stack.Push(subId);
                    }
                }
            }
        }

        return missing;
    }


    /// <summary>
    /// Runs inside the still-open outer transaction after the batch sub-transaction was rolled
    /// back. Each candidate is tried alone in its own sub-transaction that is always rolled back,
    /// so the assembly is unchanged afterwards.
    /// </summary>
    private static void LogNestedMemberDiagnostics(Document document, ElementId assemblyId, List<ElementId> missing)
    {
        // Revit does not expose the reason for an AddMemberIds rejection. Every trial added to a
        // SubTransaction is rolled back, leaving the source assembly unchanged. Transaction.Commit is not tested.
        Logger.Write($"Assembly drawing nested member diagnostics: instance {assemblyId.ToLongValue()}, {missing.Count} candidates. Individual additions are always rolled back; transaction commit is not tested. Rejection can also indicate required companion elements.");
        foreach (ElementId id in missing)
        {
            Element element = document.GetElement(id);
            if (element is null)
            {
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: element is unavailable.");
                continue;
            }

            ElementType elementType = document.GetElement(element.GetTypeId()) as ElementType;
            FamilyInstance family = element as FamilyInstance;
            Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: category '{element.Category?.Name}' ({element.Category?.Id.ToLongValue()}), family '{elementType?.FamilyName}', type '{elementType?.Name}', class '{element.GetType().Name}', parent {family?.SuperComponent?.Id.ToLongValue()}, assembly {element.AssemblyInstanceId.ToLongValue()}.");
            List<ElementId> trial = [id];
            bool valid = AssemblyInstance.AreElementsValidForAssembly(document, trial, assemblyId);
            Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AreElementsValidForAssembly={valid} (diagnostic only).");

            using SubTransaction subTransaction = new(document);
            subTransaction.Start();
            try
            {
                // Looked up again inside each trial rather than reusing one reference across
                // trials.
                AssemblyInstance instance = document.GetElement(assemblyId) as AssemblyInstance
                    ?? throw new InvalidOperationException($"Assembly instance {assemblyId.ToLongValue()} is unavailable.");
                instance.AddMemberIds(trial);
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AddMemberIds accepted the individual candidate; commit not tested.");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException exception)
            {
                Logger.Write($"Assembly drawing nested candidate {id.ToLongValue()}: AddMemberIds rejected the individual candidate. {exception.Message}");
            }
            finally
            {
                // Rolls back only if the sub-transaction is still started. A failed rollback
                // throws, which the caller logs as a warning before rethrowing the original
                // rejection.
                if (subTransaction.GetStatus() is TransactionStatus.Started &&
                    subTransaction.RollBack() is not TransactionStatus.RolledBack)
                {
                    throw new InvalidOperationException("Nested member diagnostic rollback did not complete.");
                }
            }
        }
    }

    /// <summary>
    /// Captures the documentation elements owned or placed by each associated view.
    /// </summary>
    private static Dictionary<long, string> CaptureDocumentation(Document document, IEnumerable<View> views)
    {
        // Maps element id to UniqueId for each view, everything it reports as dependent, and the
        // viewports and schedule placements that put those views on sheets. Writing through the
        // indexer makes an element reached twice harmless.
        Dictionary<long, string> result = [];
        HashSet<ElementId> viewIds = [];
        foreach (View view in views)
        {
            viewIds.Add(view.Id);
            result[view.Id.ToLongValue()] = view.UniqueId;
            // A null filter requests all dependent elements, not just one category.
            foreach (ElementId dependentId in view.GetDependentElements(null))
            {
                if (document.GetElement(dependentId) is Element dependent)
                {
                    result[dependentId.ToLongValue()] = dependent.UniqueId;
                }
            }
        }

        foreach (Viewport viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(viewport => viewIds.Contains(viewport.ViewId)))
        {
            result[viewport.Id.ToLongValue()] = viewport.UniqueId;
        }

        // Matches schedule placements whose schedule is one of the associated views.
        foreach (ScheduleSheetInstance schedulePlacement in new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(schedule => viewIds.Contains(schedule.ScheduleId)))
        {
            result[schedulePlacement.Id.ToLongValue()] = schedulePlacement.UniqueId;
        }

        return result;
    }

    /// <summary>
    /// Only elements passed in numberedElements change the logging of duplicate Mark warnings;
    /// warnings are deleted either way.
    /// </summary>
    internal static void ConfigureFailures(Transaction transaction, IEnumerable<ElementId> numberedElements = null)
    {
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new DrawingFailures(numberedElements));
        // Failure messages are cleared when the transaction rolls back.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
    }

    private sealed class DrawingFailures(IEnumerable<ElementId> numberedElements) : IFailuresPreprocessor
    {
        /// <summary>
        /// A null argument becomes an empty set, so the lookup below never needs a null check.
        /// </summary>
        private readonly HashSet<long> _numberedElements = new((numberedElements ?? Array.Empty<ElementId>()).Select(id => id.ToLongValue()));

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool failed = false;
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                FailureSeverity severity = failure.GetSeverity();
                if (severity is FailureSeverity.Warning)
                {
                    // Decides only whether to write a debug line. The warning is deleted
                    // regardless.
                    bool numberedDuplicateMark = failure.GetFailureDefinitionId().Equals(BuiltInFailures.GeneralFailures.DuplicateValue) && failure.GetFailingElementIds().Any(id => _numberedElements.Contains(id.ToLongValue()));
                    accessor.DeleteWarning(failure);
                    if (numberedDuplicateMark)
                    {
                        Logger.Write("Assembly drawing numbering dismissed an expected duplicate Mark warning for numbered schedule elements.", LogLevel.Debug);
                    }
                }
                else if (severity is FailureSeverity.Error or FailureSeverity.DocumentCorruption)
                {
                    // Failing and additional element ids are logged before rollback, because the
                    // affected elements are gone once the rollback completes.
                    Logger.Write($"Assembly drawing transaction failure: {failure.GetFailureDefinitionId().Guid}, severity {severity}, description '{failure.GetDescriptionText()}'. Failing elements: {string.Join(", ", failure.GetFailingElementIds().Select(id => id.ToLongValue()))}. Additional elements: {string.Join(", ", failure.GetAdditionalElementIds().Select(id => id.ToLongValue()))}.", LogLevel.Error);
                    failed = true;
                }
            }

            // One Error or DocumentCorruption makes the whole transaction roll back, so Commit
            // does not return Committed and callers throw AssemblyDrawingException.
            return failed ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
