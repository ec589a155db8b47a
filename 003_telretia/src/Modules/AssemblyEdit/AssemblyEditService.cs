/*
 * Watches committed changes for assemblies switched to a newly created assembly type and queues
 * each switch together with the other instances still on the old type. When the document is idle,
 * it asks the user whether to move those siblings too. Refresh builds a per-document snapshot of
 * each instance's type id and name, and HandleDocumentChanged compares new commits against it.
 * ProcessPendingChanges drains the queue and either runs ApplyToSiblings or offers a rename.
 * ApplyToSiblings works inside one transaction group: it changes types, falls back to swapping
 * members when Revit refuses, and verifies guarded documentation. BeginCentralUpdate and
 * EndCentralUpdate bracket central synchronization so remote changes are never queued.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using telretia.Core.UI;
using System.Diagnostics;
using FailureHandlingOptions = Autodesk.Revit.DB.FailureHandlingOptions;
using IFailuresPreprocessor = Autodesk.Revit.DB.IFailuresPreprocessor;

namespace telretia.Modules.AssemblyEdit;

/// <summary>Tracks committed instance edits and offers to apply type changes to sibling assemblies.</summary>
internal static class AssemblyEditService
{
    /// <summary>
    /// Per-document baseline mapping each assembly instance id value to its type id and type name
    /// as of the last Refresh. HandleDocumentChanged compares the committed state against it to
    /// find which instance switched type.
    /// </summary>
    private static readonly Dictionary<Document, Dictionary<long, AssemblyState>> Snapshots = new();
    /// <summary>
    /// Queued type switches per document, keyed by the source instance id value.
    /// HandleDocumentChanged fills this map and ProcessPendingChanges removes the document's entry
    /// before showing dialogs.
    /// </summary>
    private static readonly Dictionary<Document, Dictionary<long, PendingEdit>> Pending = new();
    /// <summary>
    /// Nesting depth of central updates per document. While a document has an entry, its changes
    /// are ignored and no dialogs open. Two Begin calls followed by one End leave depth 1, so the
    /// document stays suppressed.
    /// </summary>
    private static readonly Dictionary<Document, int> CentralUpdates = new();
    /// <summary>
    /// Documents whose snapshot was dropped at the end of a central update. HandleDocumentChanged
    /// ignores them, and ProcessPendingChanges only rebuilds their baseline instead of comparing
    /// against it.
    /// </summary>
    private static readonly HashSet<Document> PendingCentralRefresh = new();
    /// <summary>
    /// Set while ProcessPendingChanges works through a queue, so the document changes made by
    /// applying or renaming are not taken as new user edits. It is global, not per document.
    /// </summary>
    private static bool _processing;

    /// <summary>Captures the current assembly instances and names of a project document.</summary>
    internal static void Refresh(Document? document)
    {
        // Family documents and invalid documents are never tracked, and a disabled module leaves
        // any existing snapshot untouched.
        if (!Settings.ModuleAssemblyEditActive.Value || document is null || !document.IsValidObject || document.IsFamilyDocument)
            return;

        // An empty snapshot is stored before enumeration, so an exception partway through leaves
        // no stale baseline from an earlier state.
        Snapshots[document] = [];

        var snapshot = new Dictionary<long, AssemblyState>();

        foreach (var assembly in GetAssemblies(document))
        {
            var typeId = assembly.GetTypeId();

            // Instances whose type id does not resolve to an AssemblyType are left out of the
            // snapshot. A later switch on them finds no previous entry and is never queued.
            if (document.GetElement(typeId) is not AssemblyType type)
            {
                Logger.Write($"Assembly edit skipped instance {assembly.Id.ToLongValue()}, type id {typeId.ToLongValue()}: no valid assembly type.", LogLevel.Debug);

                continue;
            }

            // Keys are long id values, the same form HandleDocumentChanged and Pending use for
            // lookups.
            snapshot[assembly.Id.ToLongValue()] = new AssemblyState(typeId, type.Name);
        }

        Snapshots[document] = snapshot;
    }

    /// <summary>Removes all cached state for a document.</summary>
    internal static void Clear(Document? document)
    {
        if (document is null)
            return;

        // Drops the document from all four maps. _processing is global, so it is left as it is.
        Snapshots.Remove(document);
        Pending.Remove(document);
        CentralUpdates.Remove(document);
        PendingCentralRefresh.Remove(document);
    }

    /// <summary>Removes all cached module state.</summary>
    internal static void ClearAll()
    {
        Snapshots.Clear();
        Pending.Clear();
        CentralUpdates.Clear();
        PendingCentralRefresh.Clear();
        // Resetting _processing here lets processing start again after the module is disabled and
        // re-enabled.
        _processing = false;
    }

    /// <summary>Suppresses dialogs while Revit synchronizes a new central model. The matching change is ignored deliberately.</summary>
    internal static void BeginCentralUpdate(Document? document)
    {
        if (!Settings.ModuleAssemblyEditActive.Value || document is null || document.IsFamilyDocument)
            return;

        // TryGetValue yields 0 when the document is absent, so the first call stores depth 1.
        CentralUpdates.TryGetValue(document, out var depth);
        CentralUpdates[document] = depth + 1;
        // Queued edits are dropped because they describe local state from before the
        // synchronization.
        Pending.Remove(document);
    }

    /// <summary>Refreshes the snapshot after a central synchronization without comparing remote content as a local edit.</summary>
    internal static void EndCentralUpdate(Document? document)
    {
        if (!Settings.ModuleAssemblyEditActive.Value || document is null)
            return;

        // Only the outermost End goes on to reset state. Inner calls just decrement, for example
        // depth 2 becomes 1.
        if (CentralUpdates.TryGetValue(document, out var depth) && depth > 1) {
            CentralUpdates[document] = depth - 1;

            return;
        }

        CentralUpdates.Remove(document);
        Pending.Remove(document);
        // The snapshot is removed rather than rebuilt here, and the document is flagged.
        // ProcessPendingChanges rebuilds the baseline once the document is idle, so synchronized
        // content is never compared as a local edit.
        Snapshots.Remove(document);
        PendingCentralRefresh.Add(document);
    }

    /// <summary>Collects type changes made directly or by copying assembly instances.</summary>
    internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
    {
        // Changes caused by this module's own apply or rename work arrive while _processing is set
        // and are ignored.
        if (!Settings.ModuleAssemblyEditActive.Value || e is null || _processing)
            return;

        var document = e.GetDocument();

        if (document is null || document.IsFamilyDocument || CentralUpdates.ContainsKey(document) || PendingCentralRefresh.Contains(document))
            return;

        try {
            // Undo, redo and other non-commit operations discard queued edits and rebase the
            // snapshot, so undoing a type switch never offers to propagate it.
            if (e.Operation != UndoOperation.TransactionCommitted) {
                Pending.Remove(document);
                Refresh(document);

                return;
            }

            // Without a baseline nothing can be compared, so this change only creates the
            // snapshot.
            if (!Snapshots.TryGetValue(document, out var previous)) {
                Refresh(document);

                return;
            }

            // Only assembly types created in this very transaction count as a switch target. An
            // instance moved to a type that already existed changes the snapshot but is never
            // queued.
            var added = new HashSet<long>(e.GetAddedElementIds()
                .Where(id => document.GetElement(id) is AssemblyType)
                .Select(id => id.ToLongValue()));

            // Skips unrelated transactions cheaply. Deleted elements can no longer be fetched, so
            // deleted ids are matched against the previous snapshot instead of by element class.
            bool assemblyChanged =
                added.Count > 0
                || e.GetDeletedElementIds().Any(id => previous.ContainsKey(id.ToLongValue()))
                || e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).Any(id =>
                    document.GetElement(id) is AssemblyInstance || document.GetElement(id) is AssemblyType);

            if (!assemblyChanged)
                return;

            if (added.Count > 0) {
                var assemblies = GetAssemblies(document);

                foreach (var assembly in assemblies) {
                    // Queued only if the instance existed in the snapshot, its type changed, and
                    // the new type was added in this transaction. Example: instance 100 was on
                    // type 10; a commit adds type 20 and 100 is now on 20, so it is queued. An
                    // instance created in this transaction has no snapshot entry and is skipped.
                    if (!previous.TryGetValue(assembly.Id.ToLongValue(), out var old)
                        || old.TypeId.Equals(assembly.GetTypeId())
                        || !added.Contains(assembly.GetTypeId().ToLongValue()))
                        continue;

                    // Siblings are the other instances still on the old type after this commit.
                    // They are captured now and re-checked before the dialog.
                    var siblingIds = assemblies
                        .Where(a => a.Id.ToLongValue() != assembly.Id.ToLongValue()
                                    && a.GetTypeId().Equals(old.TypeId))
                        .Select(a => a.Id)
                        .ToList();

                    // If the edited instance was the only one of its old type, there is nothing to
                    // offer.
                    if (siblingIds.Count == 0)
                        continue;

                    // Creates the document's inner map on first use through the assignment
                    // expression.
                    var pendingForDocument =
                        Pending.TryGetValue(document, out var existing)
                            ? existing
                            : Pending[document] = [];

                    // The first queued edit for an instance is kept. A second switch before
                    // processing does not overwrite the old type and name recorded the first time.
                    if (!pendingForDocument.ContainsKey(assembly.Id.ToLongValue()))
                        pendingForDocument[assembly.Id.ToLongValue()] = new PendingEdit(assembly.Id, old.TypeId, old.Name, siblingIds);

                    Logger.Write($"Assembly edit queued instance {assembly.Id.ToLongValue()} with {siblingIds.Count} siblings.", LogLevel.Debug);
                }
            }

            // The snapshot is rebased after each relevant commit so the next comparison sees only
            // the next transaction's changes.
            Refresh(document);
        }
        catch (Exception ex) {
            // On failure the document's state is dropped. The next committed change finds no
            // snapshot and rebuilds it.
            Clear(document);
            Logger.Write(ex, LogLevel.Error);
        }
    }

    /// <summary>Asks the user which assemblies should receive a recently committed assembly-type change.</summary>
    internal static void ProcessPendingChanges(UIApplication? application)
    {
        // Disabling the module discards all queued edits and snapshots on the next call.
        if (!Settings.ModuleAssemblyEditActive.Value) {
            ClearAll();

            return;
        }

        var document = application?.ActiveUIDocument?.Document;

        // Runs only when a dialog may open and a new transaction can start. IsModifiable is true
        // while a transaction is already open, and read-only documents cannot be edited.
        if (_processing || document is null || !document.IsValidObject || document.IsFamilyDocument || document.IsReadOnly || document.IsModifiable || CentralUpdates.ContainsKey(document))
            return;

        bool showFailure = false;

        try {
            // Remove returns true for a document flagged after a central update. In that case, or
            // when no baseline exists, the queue is discarded and only the snapshot is rebuilt.
            if (PendingCentralRefresh.Remove(document) || !Snapshots.ContainsKey(document)) {
                Pending.Remove(document);
                Refresh(document);

                return;
            }

            if (!Pending.TryGetValue(document, out var edits) || edits.Count == 0)
                return;

            // The queue is taken out before any dialog. _processing is set so the changes made by
            // applying or renaming are not queued again.
            Pending.Remove(document);
            _processing = true;

            foreach (var edit in edits.Values)
            {
                // The count includes the edit itself, so more than one means another edit shares
                // the old type. Example: two instances of type 10 each switched to their own new
                // type; which one to propagate is ambiguous, so both are skipped.
                if (edits.Values.Count(other => other.OldTypeId.Equals(edit.OldTypeId)) > 1)
                    continue;

                // Skips the edit if the source is gone or has been switched back to the old type
                // since it was queued.
                if (document.GetElement(edit.SourceId) is not AssemblyInstance source || source.GetTypeId().Equals(edit.OldTypeId))
                    continue;

                // Siblings that were deleted or moved off the old type since queuing are dropped.
                // Only the rest are counted in the dialog.
                var siblings = edit.SiblingIds
                    .Select(id => document.GetElement(id) as AssemblyInstance)
                    .Where(a => a is not null && a.GetTypeId().Equals(edit.OldTypeId))
                    .ToList()!;

                if (siblings.Count == 0)
                    continue;

                var dialog = new telretiaDialog("AssemblyEditTest_Title".Translate(), "AssemblyEdit.Confirm", TaskDialogIcon.TaskDialogIconNone)
                {
                    MainInstruction = "AssemblyEditTest_Question".Translate(siblings.Count.ToString(),
                        edit.OldName),
                    MainContent = "AssemblyEditTest_Details".Translate(),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel
                };

                // Yes propagates the type, No offers a rename of the edited instance's type, and
                // any other answer leaves everything unchanged.
                var answer = dialog.ShowDialog();

                if (answer == TaskDialogResult.Yes) {
                    // ApplyToSiblings handles errors inside its transaction group itself. Only
                    // exceptions it raises before that group starts reach the catch here, and this
                    // flag makes them show the failure toast.
                    showFailure = true;
                    ApplyToSiblings(document, source, siblings!, edit);
                    showFailure = false;
                }
                else if (answer == TaskDialogResult.No) {
                    // The rename callback passes the entered name to TryRename for the edited
                    // instance.
                    new AssemblyNameWindow(source.AssemblyTypeName,
                        name => TryRename(document, source.Id, name)).ShowDialog();
                }
            }
        }
        catch (Exception ex) {
            // A failure discards whatever remains queued for this document.
            Pending.Remove(document);
            Logger.Write(ex, LogLevel.Error);

            if (showFailure)
                ShowMessage("AssemblyEditTest_ApplyFailed");
        }
        finally {
            // The snapshot is rebuilt only if processing actually began, so early returns leave it
            // untouched. After an apply or rename, the resulting state becomes the new baseline.
            if (_processing) {
                try {
                    Refresh(document);
                }
                catch (Exception ex) {
                    Clear(document);
                    Logger.Write(ex, LogLevel.Error);
                }
                finally {
                    // _processing is reset even when the refresh throws, so later calls are not
                    // blocked.
                    _processing = false;
                }
            }
        }
    }
    /// <summary>
    /// Materialized into a list because callers enumerate it several times and query it once per
    /// instance.
    /// </summary>
    private static List<AssemblyInstance> GetAssemblies(Document document) =>
        [.. new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>()];

    /// <summary>Changes all other instances of the old type without affecting the edited assembly.</summary>
    private static void ApplyToSiblings(Document document, AssemblyInstance source, List<AssemblyInstance> siblings, PendingEdit edit)
    {
        // The ids and the target type are read up front. The source is fetched again after the
        // type change instead of reusing this reference.
        var sourceId = source.Id;
        var targetTypeId = source.GetTypeId();
        // Every instance on either the new or the old type, including the source. Their views, and
        // any deletion of them, are guarded.
        var involvedIds = new HashSet<long>(GetAssemblies(document)
            .Where(a => a.GetTypeId().Equals(targetTypeId) || a.GetTypeId().Equals(edit.OldTypeId))
            .Select(a => a.Id.ToLongValue()));
        // Views associated with any involved instance, such as assembly views, sheets and
        // schedules.
        var viewsToProtect = new FilteredElementCollector(document)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(v => involvedIds.Contains(v.AssociatedAssemblyInstanceId.ToLongValue()))
            .ToList();

        // Stops before any change if views belong to more than one involved instance. Example: the
        // source and one sibling both have assembly views, giving two owners, so only an info
        // toast is shown.
        if (viewsToProtect
            .Select(v => v.AssociatedAssemblyInstanceId.ToLongValue())
            .Distinct()
            .Count() > 1) {
            ShowMessage("AssemblyEditTest_ViewConflict");

            return;
        }

        // Maps each guarded element id value to its UniqueId. VerifyPreserved checks that the same
        // id still resolves to the same UniqueId, which catches both deletion and replacement.
        var protectedElements = new Dictionary<long, string>();

        foreach (var view in viewsToProtect) {
            protectedElements[view.Id.ToLongValue()] = view.UniqueId;

            // With a null filter, every dependent element of the view is guarded.
            foreach (var dependentId in view.GetDependentElements(null)) {
                var dependent = document.GetElement(dependentId);

                if (dependent is not null)
                    protectedElements[dependentId.ToLongValue()] = dependent.UniqueId;
            }
        }

        var viewIds = viewsToProtect.Select(v => v.Id).ToList();
        var assemblyIds = siblings.Select(a => a.Id).ToList();
        // Each involved id starts mapped to itself. An entry changes only when ChangeTypeId
        // returns a different instance id.
        var resultingAssemblyIds = involvedIds.ToDictionary(id => id, id => id.ToElementIdValue());
        // Records each view's owner so VerifyPreserved can check the view still points at that
        // owner's resulting instance.
        var viewOwners = viewsToProtect.ToDictionary(v => v.Id.ToLongValue(), v => v.AssociatedAssemblyInstanceId.ToLongValue());
        var viewIdSet = viewIds.Select(id => id.ToLongValue()).ToHashSet();

        // Viewports placing the guarded views on sheets are guarded as well.
        foreach (var viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport))
                     .Cast<Viewport>().Where(v => viewIdSet.Contains(v.ViewId.ToLongValue())))
            protectedElements[viewport.Id.ToLongValue()] = viewport.UniqueId;

        // Schedule placements of guarded schedules on sheets are guarded the same way.
        foreach (var schedule in new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance))
                     .Cast<ScheduleSheetInstance>().Where(s => viewIdSet.Contains(s.ScheduleId.ToLongValue())))
            protectedElements[schedule.Id.ToLongValue()] = schedule.UniqueId;

        // Every step runs in one group. Assimilate turns it into a single undo step, and the catch
        // rolls it all back.
        using var group = new TransactionGroup(document, "AssemblyEditTest_ApplyTransaction".Translate());

        try {
            group.Start();

            bool canReplaceMembers = false;

            using (var transaction = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate())) {
                transaction.Start();

                // The returned preprocessor records whether a rollback was caused only by elements
                // preventing the assembly type change.
                var failures = ConfigureFailures(transaction);

                foreach (var assemblyId in assemblyIds) {
                    var assembly = document.GetElement(assemblyId) as AssemblyInstance
                        ?? throw new InvalidOperationException("Assembly instance is unavailable before the type change.");

                    var returnedId = assembly.ChangeTypeId(targetTypeId);
                    // A null or invalid return is treated as the instance keeping its id.
                    var resultingId = returnedId == null || returnedId.Equals(ElementId.InvalidElementId)
                        ? assemblyId : returnedId;

                    resultingAssemblyIds[assemblyId.ToLongValue()] = resultingId;

                    Logger.Write($"Assembly edit type change: original instance {assemblyId.ToLongValue()}, returned id {returnedId.ToLongValue()}, resulting instance {resultingId.ToLongValue()}.", LogLevel.Debug);
                }

                var result = transaction.Commit();

                // A rollback caused only by blocked members switches to member replacement. Any
                // other rollback aborts the whole group.
                if (result != TransactionStatus.Committed) {
                    if (!failures.CanReplaceMembers)
                        throw new InvalidOperationException("Assembly type change was rolled back.");

                    canReplaceMembers = true;
                }
            }

            // Fetched again by id for the replacement and the rename. A missing source aborts the
            // group.
            source = document.GetElement(sourceId) as AssemblyInstance
                ?? throw new InvalidOperationException("Source assembly is unavailable after the type change.");

            // In this path the type change was rolled back, so the siblings keep their ids.
            // VerifyPreserved then checks that each one ended on the target type after its members
            // were swapped for a copy of the source.
            if (canReplaceMembers) {
                Logger.Write("Assembly edit is retrying the blocked type change by replacing members in the existing assembly instances.", LogLevel.Info);

                foreach (var assemblyId in assemblyIds) {
                    var arrayInstance = document.GetElement(assemblyId) as AssemblyInstance
                        ?? throw new InvalidOperationException("Assembly instance is unavailable before member replacement.");

                    ReplaceAssemblyMembers(document, source, arrayInstance, protectedElements, involvedIds);
                    resultingAssemblyIds[assemblyId.ToLongValue()] = assemblyId;
                }
            }

            // Checks the guarded documentation, the view owners and the resulting types before
            // renaming. A throw here rolls back the group.
            VerifyPreserved(document, protectedElements, viewOwners, resultingAssemblyIds,
                [.. assemblyIds, sourceId], targetTypeId);

            using (var transaction = new Transaction(document, "AssemblyEditTest_RenameTransaction".Translate())) {
                transaction.Start();
                ConfigureFailures(transaction);

                // AssemblyType names must be unique: park the edited type under a temporary
                // name, hand its former name to the old type, then give the edited type the
                // old name.
                if (document.GetElement(edit.OldTypeId) is AssemblyType oldType) {
                    var original = source.AssemblyTypeName;
                    source.AssemblyTypeName = Guid.NewGuid().ToString();
                    oldType.Name = original;
                }

                // Example: the edited type is named A-2 and the old type A. The edited type is
                // parked under a GUID, the old type becomes A-2, and the edited type becomes A. If
                // the old type element no longer exists, only this direct rename runs.
                source.AssemblyTypeName = edit.OldName;

                if (transaction.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Assembly rename was rolled back.");
            }

            // Repeated after the rename so that anything the rename transaction removed also
            // aborts the group.
            VerifyPreserved(document, protectedElements, viewOwners, resultingAssemblyIds,
                [.. assemblyIds, sourceId], targetTypeId);

            // Assimilate merges the group's transactions into one undo entry.
            if (group.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException("Assembly transaction group was not committed.");

            Logger.Write($"Assembly edit updated {siblings.Count} siblings; checked {protectedElements.Count} protected elements.", LogLevel.Info);
        }
        catch (Exception ex) {
            // Rolling back the started group undoes the type changes, member replacements and
            // renames together.
            if (group.GetStatus() == TransactionStatus.Started)
                group.RollBack();

            Logger.Write(ex, LogLevel.Error);
            ShowMessage("AssemblyEditTest_ApplyFailed");
        }
    }



    /// <summary>
    /// Replaces the members of an existing assembly with a copied source placed at it,
    /// preserving its identity, but without deleting guarded views and dependents.
    /// </summary>
    private static void ReplaceAssemblyMembers(Document document, AssemblyInstance source,
        AssemblyInstance target, Dictionary<long, string> protectedElements,
        HashSet<long> involvedIds)
    {
        var sourceId = source.Id;
        var targetId = target.Id;
        var targetUniqueId = target.UniqueId;
        var targetTransform = target.GetTransform();
        // Maps the source's placement onto the target's, so a copy moved by it lands where the
        // target is. Example: source translated 5 along X and target 20 along X give an offset of
        // 15 along X.
        var offset = targetTransform.Multiply(source.GetTransform().Inverse);

        var originalMemberIds = target.GetMemberIds().ToList();
        var originalMemberIdSet = originalMemberIds.ToHashSet();
        var replaceableRootIds = new List<ElementId>();

        // Walks each member up its SuperComponent chain to the top-level family instance. Only
        // members that are their own root are deleted later; the others are nested components of
        // those roots.
        foreach (var memberId in originalMemberIds) {
            var element = document.GetElement(memberId)
                ?? throw new InvalidOperationException("An obsolete assembly member is unavailable.");

            var rootCandidates = new HashSet<ElementId> { memberId };

            while (element is FamilyInstance { SuperComponent: { } parent }) {
                // Add returns false when an element is reached twice, which detects a cycle in the
                // hierarchy.
                if (!rootCandidates.Add(parent.Id))
                    throw new InvalidOperationException("An obsolete assembly member has a cyclic family hierarchy.");

                // A parent inside a different assembly aborts, because replacing this member would
                // affect that assembly.
                if (!parent.AssemblyInstanceId.Equals(ElementId.InvalidElementId)
                    && !parent.AssemblyInstanceId.Equals(targetId))
                    throw new InvalidOperationException(
                        $"Assembly member {memberId.ToLongValue()} belongs to " +
                        $"family instance {parent.Id.ToLongValue()} in another assembly.");

                element = parent;
            }

            // The root itself must be a member of the target, or deleting it would reach outside
            // the assembly.
            if (!originalMemberIdSet.Contains(element.Id))
                throw new InvalidOperationException(
                    $"Assembly member {memberId.ToLongValue()} belongs to root family " +
                    $"instance {element.Id.ToLongValue()} outside the target assembly.");

            if (element.Id.Equals(memberId))
                replaceableRootIds.Add(memberId);
        }

        // With no root-level members there is nothing to delete, so the replacement is refused.
        if (replaceableRootIds.Count == 0)
            throw new InvalidOperationException("Target assembly has no independently replaceable members.");

        ElementId copiedAssemblyId;
        using (var transaction = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate())) {
            transaction.Start();

            ConfigureFailures(transaction);

            using var copyOptions = new CopyPasteOptions();
            // Copies the source assembly instance, moved by the offset. The result must contain
            // exactly one assembly instance, which is checked below.
            var copiedElements = ElementTransformUtils.CopyElements(document,
                [source.Id], document, offset, copyOptions);
            // Regenerates so the copied elements and their assembly membership can be queried.
            document.Regenerate();

            var copiedAssemblyIds = copiedElements
                .Where(id => document.GetElement(id) is AssemblyInstance)
                .ToList();

            if (copiedAssemblyIds.Count != 1)
                throw new InvalidOperationException(
                    "Copying the source did not produce exactly one temporary assembly instance.");

            copiedAssemblyId = copiedAssemblyIds[0];

            // The copy is committed on its own so the temporary assembly exists before the next
            // transaction disassembles it. If later steps fail, the caller's group rollback
            // removes it.
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(
                    "Copying the source assembly was rolled back.");
        }

        var copiedAssembly = document.GetElement(copiedAssemblyId) as AssemblyInstance
            ?? throw new InvalidOperationException("The temporary assembly is unavailable after copying.");

        // Guards against a copy that did not reproduce the source's type or member count.
        if (!copiedAssembly.GetTypeId().Equals(source.GetTypeId())
            || copiedAssembly.GetMemberIds().Count != source.GetMemberIds().Count)
            throw new InvalidOperationException(
                "The temporary assembly does not match the source assembly.");

        var copiedMemberIds = copiedAssembly.GetMemberIds().ToList();

        if (copiedMemberIds.Count == 0)
            throw new InvalidOperationException("The copied assembly has no replacement members.");

        var replacement = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate());

        try {
            replacement.Start();
            ConfigureFailures(replacement);

            // Disassembling frees the copied members so they can become the target's members. The
            // target's saved transform is reapplied after regeneration so its placement stays as
            // before.
            var disassembled = copiedAssembly.Disassemble();
            target.SetMemberIds(copiedMemberIds);
            document.Regenerate();
            target.SetTransform(targetTransform);

            // Delete returns every element it removed, including cascaded ones. Each is checked
            // against the guarded, involved, disassembled and newly assigned sets.
            var deletedIds = document.Delete(replaceableRootIds);
            bool blockedByProtectedOrInvolvedElements = false;

            foreach (var deletedId in deletedIds) {
                var categories = new List<string>();

                if (protectedElements.ContainsKey(deletedId.ToLongValue()))
                    categories.Add("protected assembly documentation (view, view-dependent element, viewport or schedule placement)");

                if (involvedIds.Contains(deletedId.ToLongValue()))
                    categories.Add("assembly instance of the original or requested type");

                if (disassembled.Contains(deletedId))
                    categories.Add("element returned by disassembling the temporary source copy");

                if (copiedMemberIds.Contains(deletedId))
                    categories.Add("copied source member assigned to the target assembly");

                // Deleted elements outside all four sets do not block the replacement.
                if (categories.Count == 0)
                    continue;

                blockedByProtectedOrInvolvedElements = true;
                Logger.Write($"Assembly edit deletion conflict: source instance {sourceId.ToLongValue()}, target instance {targetId.ToLongValue()}, temporary copy {copiedAssemblyId.ToLongValue()}, element {deletedId.ToLongValue()}; protection reasons: {string.Join("; ", categories)}. " + $"Obsolete member: {originalMemberIdSet.Contains(deletedId)}; " + $"obsolete root: {replaceableRootIds.Contains(deletedId)}.", LogLevel.Warning);
            }

            if (blockedByProtectedOrInvolvedElements) {
                Logger.Write($"Assembly edit deletion blocked for target instance {targetId.ToLongValue()}: requested obsolete roots {string.Join(", ", replaceableRootIds.Select(id => id.ToLongValue()))}; Revit returned {deletedIds.Count} deleted elements. Member replacement will be rolled back.", LogLevel.Warning);

                // Throwing leaves the transaction uncommitted. Disposing it in finally rolls it
                // back, and the caller's group rollback undoes the copy.
                throw new InvalidOperationException("Deleting obsolete assembly members would remove protected documentation, assemblies or replacement members.");
            }

            document.Regenerate();

            var targetAfterReplacement = document.GetElement(targetId);

            // The UniqueId comparison confirms the target id still resolves to the original
            // instance and not to a different element.
            if (targetAfterReplacement?.UniqueId != targetUniqueId)
                throw new InvalidOperationException("Member replacement did not preserve the target assembly instance.");

            if (replacement.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Assembly member replacement was rolled back.");

            Logger.Write($"Assembly edit replaced {originalMemberIds.Count} members of instance {targetId.ToLongValue()} with {copiedMemberIds.Count} copied source members, including nested families.", LogLevel.Info);
        }
        finally {
            // Disposing an uncommitted transaction rolls it back, so every early throw in the try
            // leaves no partial replacement.
            replacement.Dispose();
        }
    }
    /// <summary>
    /// With Conditional("DEBUG"), calls to this method are only compiled in DEBUG builds. It walks
    /// members and their nested subcomponents depth-first, and the visited set stops repeats.
    /// </summary>
    [Conditional("DEBUG")]
    private static void LogAssemblyMembers(Document document, AssemblyInstance assembly)
    {
        var visited = new HashSet<ElementId>();
        var stack = new Stack<ElementId>(assembly.GetMemberIds());

        Logger.Write($"Assembly edit member diagnostics for instance {assembly.Id.ToLongValue()}.", LogLevel.Debug);

        while (stack.Count > 0) {
            var id = stack.Pop();

            if (!visited.Add(id))
                continue;

            LogElement(document, id, "Assembly member or nested candidate");

            if (document.GetElement(id) is FamilyInstance family) {
                foreach (var childId in family.GetSubComponentIds())
                    stack.Push(childId);
            }
        }
    }

    /// <summary>
    /// Writes one diagnostic line per element and swallows its own errors. It is also called from
    /// the failure preprocessor, where an exception would interrupt failure handling.
    /// </summary>
    private static void LogElement(Document document, ElementId id, string context)
    {
        try {
            var element = document.GetElement(id);

            if (element is null) {
                Logger.Write($"Assembly edit {context}: element {id.ToLongValue()} is unavailable.", LogLevel.Debug);

                return;
            }

            var family = element as FamilyInstance;
            Logger.Write($"Assembly edit {context}: element {id.ToLongValue()}, class '{element.GetType().Name}', category '{element.Category?.Name}', parent {family?.SuperComponent?.Id.ToLongValue()}, host {family?.Host?.Id.ToLongValue()}, assembly {element.AssemblyInstanceId.ToLongValue()}.", LogLevel.Debug);
        }
        catch (Exception ex) {
            Logger.Write($"Assembly edit {context}: optional diagnostics for element {id.ToLongValue()} are unavailable.", LogLevel.Warning);

            Logger.Write(ex, LogLevel.Warning);
        }
    }

    /// <summary>Verifies that existing protected documentation survived elements added or deleted by Revit.</summary>
    private static void VerifyPreserved(
        Document document,
        Dictionary<long, string> protectedElements,
        Dictionary<long, long> viewOwners,
        Dictionary<long, ElementId> resultingAssemblyIds,
        List<ElementId> assemblyIds,
        ElementId targetTypeId)
    {
        // Each guarded id must still resolve to an element with the recorded UniqueId. Any
        // mismatch throws, and the caller rolls back.
        foreach (var protectedElement in protectedElements) {
            if (document.GetElement(protectedElement.Key.ToElementIdValue())?.UniqueId != protectedElement.Value)
                throw new InvalidOperationException($"Existing assembly documentation element {protectedElement.Key} was lost.");
        }

        foreach (var ownership in viewOwners) {
            // Owners are involved instances, so the lookup always finds an entry built from
            // involvedIds.
            var resultingAssemblyId = resultingAssemblyIds[ownership.Value];

            if (document.GetElement(ownership.Key.ToElementIdValue()) is not View view
                    || !view.AssociatedAssemblyInstanceId.Equals(resultingAssemblyId))
                throw new InvalidOperationException(
                    $"Assembly view {ownership.Key} lost its association with resulting instance {resultingAssemblyId.ToLongValue()}.");
        }

        // The siblings and the source must all end up on the target type at their resulting ids.
        foreach (var assemblyId in assemblyIds) {
            var resultingId = resultingAssemblyIds[assemblyId.ToLongValue()];

            if (document.GetElement(resultingId) is not AssemblyInstance assembly
                    || !assembly.GetTypeId().Equals(targetTypeId))
                throw new InvalidOperationException(
                    $"Resulting assembly instance {resultingId.ToLongValue()} did not receive the requested type.");
        }
    }

    /// <summary>Renames the assembly type of the source instance in its own transaction.</summary>
    private static bool TryRename(Document document, ElementId sourceId, string name)
    {
        // Runs as a separate transaction outside any group. The bool result is returned to the
        // rename window's callback.
        using var transaction = new Transaction(document, "AssemblyEditTest_RenameTransaction".Translate());

        try {
            if (transaction.Start() != TransactionStatus.Started) {
                Logger.Write($"Assembly rename could not start its transaction. Element: {sourceId.ToLongValue()}.", LogLevel.Error);

                return false;
            }

            ConfigureFailures(transaction);
            ((AssemblyInstance)document.GetElement(sourceId)).AssemblyTypeName = name;

            var result = transaction.Commit();

            if (result != TransactionStatus.Committed)
                Logger.Write($"Assembly rename was not committed. Element: {sourceId.ToLongValue()}; status: {result}.", LogLevel.Error);

            return result == TransactionStatus.Committed;
        }
        catch (Exception ex) {
            // Rolls back only if the transaction actually started, then reports failure to the
            // callback.
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();

            Logger.Write(ex, LogLevel.Warning);

            return false;
        }
    }

    /// <summary>
    /// A fresh preprocessor per transaction keeps its flags from carrying over between
    /// transactions. ClearAfterRollback discards the failures once the transaction rolls back.
    /// </summary>
    private static RollBackOnFailure ConfigureFailures(Transaction transaction)
    {
        var preprocessor = new RollBackOnFailure();
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(preprocessor);
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);

        return preprocessor;
    }

    /// <summary>
    /// The view-conflict message is shown as information; every other key is shown as an error
    /// toast.
    /// </summary>
    private static void ShowMessage(string key) => ToastService.Show("AssemblyEditTest_Title".Translate(), key.Translate(), 6, key == "AssemblyEditTest_ViewConflict" ? ToastKind.Info : ToastKind.Error);

    /// <summary>
    /// Removes warnings and rolls back on any error. It remembers whether every error was the
    /// assembly failure that blocks a type change, which ApplyToSiblings uses to choose member
    /// replacement.
    /// </summary>
    private sealed class RollBackOnFailure : IFailuresPreprocessor
    {
        private bool _blockedByMembers;
        private bool _otherErrors;

        /// <summary>
        /// True only if the blocking failure was seen and no other error was. Example: that failure
        /// plus any other error gives false, and ApplyToSiblings aborts.
        /// </summary>
        internal bool CanReplaceMembers => _blockedByMembers && !_otherErrors;

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            var messages = failuresAccessor.GetFailureMessages();
            bool hasError = false;

            foreach (var message in messages) {
                var severity = message.GetSeverity();

                if (severity == FailureSeverity.Warning) {
                    failuresAccessor.DeleteWarning(message);
                }
                else if (severity is FailureSeverity.Error or FailureSeverity.DocumentCorruption) {
                    var failureId = message.GetFailureDefinitionId();

                    // Document corruption and every other error id count as other errors. The
                    // flags accumulate over all calls during one transaction.
                    if (severity == FailureSeverity.Error
                        && failureId.Equals(BuiltInFailures.AssemblyFailures.SomeElementsPreventAssemblyTypeChange))
                        _blockedByMembers = true;
                    else
                        _otherErrors = true;

                    Logger.Write($"Assembly edit rollback: Revit failure {failureId.Guid}, severity {severity}, description '{message.GetDescriptionText()}'. Failing elements: {string.Join(", ", message.GetFailingElementIds().Select(elementId => elementId.ToLongValue()))}. Additional elements: {string.Join(", ", message.GetAdditionalElementIds().Select(elementId => elementId.ToLongValue()))}.", LogLevel.Error);

                    foreach (var elementId in message.GetFailingElementIds().Concat(message.GetAdditionalElementIds()).Distinct())
                        AssemblyEditService.LogElement(failuresAccessor.GetDocument(), elementId, "Reported failure element");

                    hasError = true;
                }
            }

            // Continue lets the transaction proceed once only warnings were present, since they
            // have been deleted.
            return hasError ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Immutable snapshot entry holding an instance's type id and type name at the last Refresh.
    /// </summary>
    private sealed class AssemblyState
    {
        internal ElementId TypeId { get; }
        internal string Name { get; }

        internal AssemblyState(ElementId typeId, string name)
        {
            TypeId = typeId;
            Name = name;
        }
    }

    /// <summary>
    /// Immutable queued switch: the edited instance, its previous type and name, and the siblings
    /// on that type when it was queued. ProcessPendingChanges re-checks the siblings before use.
    /// </summary>
    private sealed class PendingEdit
    {
        internal ElementId SourceId { get; }
        internal ElementId OldTypeId { get; }
        internal string OldName { get; }
        internal List<ElementId> SiblingIds { get; }

        internal PendingEdit(ElementId sourceId, ElementId oldTypeId, string oldName, List<ElementId> siblingIds)
        {
            SourceId = sourceId;
            OldTypeId = oldTypeId;
            OldName = oldName;
            SiblingIds = siblingIds;
        }
    }
}
