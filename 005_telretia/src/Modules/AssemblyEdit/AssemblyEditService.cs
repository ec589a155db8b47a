/*
 * Tracks the assembly type of every assembly instance per open document and detects when a single
 * instance is switched to an assembly type created in the same transaction. HandleDocumentChanged
 * compares each committed change against the stored snapshot and queues a PendingEdit.
 * ProcessPendingChanges later runs those edits outside any open transaction, asks the user, and
 * either applies the new type to the remaining instances of the old type or opens a rename window.
 * Applying runs inside one transaction group and checks that associated views, their dependents,
 * viewports and schedule placements keep their identity. If the type change is blocked by members,
 * each sibling's members are replaced with a copy of the source's members instead. Central update
 * brackets suspend tracking, and a static processing flag stops the add-in's own transactions from
 * being queued as user edits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;

namespace telretia.Modules.AssemblyEdit
{
    internal static class AssemblyEditService
    {
        /// <summary>
        /// Last known type id and type name per assembly instance id, kept separately for each
        /// document; this is the baseline that committed changes are compared against.
        /// </summary>
        private static readonly Dictionary<Document, Dictionary<long, AssemblyState>> Snapshots = new Dictionary<Document, Dictionary<long, AssemblyState>>();
        /// <summary>
        /// Queued edits per document, keyed by the id of the instance whose type changed; they are
        /// filled by HandleDocumentChanged and consumed by ProcessPendingChanges.
        /// </summary>
        private static readonly Dictionary<Document, Dictionary<long, PendingEdit>> Pending = new Dictionary<Document, Dictionary<long, PendingEdit>>();
        /// <summary>
        /// Nesting depth of BeginCentralUpdate calls per document; while a document has an entry,
        /// change events and pending processing are ignored for it.
        /// </summary>
        private static readonly Dictionary<Document, int> CentralUpdates = new Dictionary<Document, int>();
        /// <summary>
        /// Documents whose central update has ended; their snapshot is rebuilt on the next
        /// ProcessPendingChanges call instead of processing edits.
        /// </summary>
        private static readonly HashSet<Document> PendingCentralRefresh = new HashSet<Document>();

        /// <summary>
        /// Stores the current type of every assembly instance.
        /// </summary>
        internal static void Refresh(Document document)
        {
            if (!Settings.ModuleAssemblyEditActive.Value || document == null || !document.IsValidObject || document.IsFamilyDocument)
            {
                return;
            }

            // Publish an empty baseline before collecting elements.
            Snapshots[document] = new Dictionary<long, AssemblyState>();

            // The new snapshot is built aside and swapped in at the end, so if collecting throws,
            // the document keeps the empty baseline rather than stale state.
            var updatedSnapshot = new Dictionary<long, AssemblyState>();
            foreach (var assembly in GetAssemblies(document))
            {
                var typeId = assembly.GetTypeId();
                // Instances whose type does not resolve to an AssemblyType are left out of the
                // snapshot, so a later change on them is never queued.
                if (!(document.GetElement(typeId) is AssemblyType type))
                {
                    Logger.Write($"Assembly edit skipped instance {assembly.Id.ToLongValue()}, type id {typeId.ToLongValue()}: no valid assembly type.", LogLevel.Debug);
                    continue;
                }

                updatedSnapshot[assembly.Id.ToLongValue()] = new AssemblyState(typeId, type.Name);
            }

            Snapshots[document] = updatedSnapshot;
        }

        /// <summary>
        /// Drops every kind of tracking state for one document; a later ProcessPendingChanges sees
        /// no snapshot and rebuilds it.
        /// </summary>
        internal static void Clear(Document document)
        {
            if (document == null)
            {
                return;
            }

            Snapshots.Remove(document);
            Pending.Remove(document);
            CentralUpdates.Remove(document);
            PendingCentralRefresh.Remove(document);
        }

        /// <summary>
        /// Resets all documents and also releases the processing flag, so tracking starts fresh
        /// when the module is switched back on.
        /// </summary>
        internal static void ClearAll()
        {
            Snapshots.Clear();
            Pending.Clear();
            CentralUpdates.Clear();
            PendingCentralRefresh.Clear();
            _processing = false;
        }

        internal static void BeginCentralUpdate(Document document)
        {
            if (!Settings.ModuleAssemblyEditActive.Value || document == null || document.IsFamilyDocument)
            {
                return;
            }

            // TryGetValue yields 0 for an unknown document, so the first call stores depth 1 and
            // nested calls count upwards.
            CentralUpdates.TryGetValue(document, out var depth);
            CentralUpdates[document] = depth + 1;
            // Edits queued before the central update would refer to state that the update may
            // replace, so they are discarded.
            Pending.Remove(document);
        }

        internal static void EndCentralUpdate(Document document)
        {
            if (!Settings.ModuleAssemblyEditActive.Value || document == null)
            {
                return;
            }

            // Only the outermost end clears state; for example depth 2 becomes 1 and tracking
            // stays suspended.
            if (CentralUpdates.TryGetValue(document, out var depth) && depth > 1)
            {
                CentralUpdates[document] = depth - 1;
                return;
            }

            // At depth 1, or with no recorded begin at all, the document loses its snapshot and
            // pending edits and is marked for a rebuild at the next idle processing.
            CentralUpdates.Remove(document);
            Pending.Remove(document);
            Snapshots.Remove(document);
            PendingCentralRefresh.Add(document);
        }

        internal static void HandleDocumentChanged(DocumentChangedEventArgs e)
        {
            // While ProcessPendingChanges is applying its own edits, the resulting events must not
            // be compared or queued as new user edits.
            if (!Settings.ModuleAssemblyEditActive.Value || e == null || _processing)
            {
                return;
            }

            var document = e.GetDocument();
            // Changes during a central update, or before the post-update rebuild has happened, are
            // not compared against a snapshot that no longer matches.
            if (document == null || document.IsFamilyDocument || CentralUpdates.ContainsKey(document) || PendingCentralRefresh.Contains(document))
            {
                return;
            }

            try
            {
                // Undo and redo do not produce a comparable user edit; the queue is dropped and
                // the baseline rebuilt from the current model.
                if (e.Operation != UndoOperation.TransactionCommitted)
                {
                    Pending.Remove(document);
                    Refresh(document);
                    return;
                }

                // Without a baseline nothing can be compared, so the first event only records one.
                if (!Snapshots.TryGetValue(document, out var previous))
                {
                    Refresh(document);
                    return;
                }

                // Ids of assembly types created in this transaction; only a switch to one of these
                // types counts as an edit to propagate.
                var addedTypes = new HashSet<long>(
                    e.GetAddedElementIds()
                        .Where(id => document.GetElement(id) is AssemblyType)
                        .Select(id => id.ToLongValue()));

                // The change is relevant if a type was added, a tracked instance was deleted, or
                // any assembly instance or type was added or modified; anything else leaves the
                // snapshot unchanged without a rebuild.
                var hasRelevantChange = addedTypes.Count > 0 || e.GetDeletedElementIds().Any(id => previous.ContainsKey(id.ToLongValue()))
                                        || e.GetAddedElementIds().Concat(e.GetModifiedElementIds()).Any(id => document.GetElement(id) is AssemblyInstance || document.GetElement(id) is AssemblyType);
                if (!hasRelevantChange)
                {
                    return;
                }

                if (addedTypes.Count > 0)
                {
                    var allAssemblies = GetAssemblies(document);
                    foreach (var assembly in allAssemblies)
                    {
                        var id = assembly.Id.ToLongValue();
                        // An instance is queued only if it was in the snapshot, its type differs
                        // from the recorded one, and its new type was added in this same
                        // transaction.
                        if (!previous.TryGetValue(id, out var old) || old.TypeId.Equals(assembly.GetTypeId()) || !addedTypes.Contains(assembly.GetTypeId().ToLongValue()))
                        {
                            continue;
                        }

                        // Siblings are the other instances that still have the old type, for
                        // example three instances of type A where one switched to a new type gives
                        // two siblings.
                        var siblings = allAssemblies.Where(a => a.Id.ToLongValue() != id && a.GetTypeId().Equals(old.TypeId)).Select(a => a.Id).ToList();
                        if (siblings.Count == 0)
                        {
                            continue;
                        }

                        if (!Pending.TryGetValue(document, out var edits))
                        {
                            Pending[document] = edits = new Dictionary<long, PendingEdit>();
                        }

                        // If the same instance is queued again before processing, the first
                        // recorded old type and name are kept.
                        if (!edits.ContainsKey(id))
                        {
                            edits[id] = new PendingEdit(assembly.Id, old.TypeId, old.Name, siblings);
                        }

                        Logger.Write($"Assembly edit queued instance {id} with {siblings.Count} siblings.", LogLevel.Debug);
                    }
                }

                // The baseline is refreshed after every relevant change, so the next comparison
                // starts from this transaction's result.
                Refresh(document);
            }
            catch (Exception ex)
            {
                // Any failure discards all state for the document, so a half-built snapshot or
                // queue is never used.
                Clear(document);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// True while ProcessPendingChanges applies edits; it blocks HandleDocumentChanged and
        /// reentrant processing.
        /// </summary>
        private static bool _processing;

        /// <summary>
        /// Intended to run when the document can accept new transactions; it consumes the queue for
        /// the active document only.
        /// </summary>
        internal static void ProcessPendingChanges(UIApplication application)
        {
            if (!Settings.ModuleAssemblyEditActive.Value)
            {
                ClearAll();
                return;
            }

            var document = application?.ActiveUIDocument?.Document;
            // IsModifiable means a transaction is already open, and this method starts its own
            // transactions, so it waits for a later call.
            if (_processing || document == null || !document.IsValidObject || document.IsFamilyDocument || document.IsReadOnly || document.IsModifiable || CentralUpdates.ContainsKey(document))
            {
                return;
            }

            var showFailure = false;
            try
            {
                // Remove returns true only if the document was marked, so the rebuild after a
                // central update happens exactly once and any queued edits are dropped with it.
                if (PendingCentralRefresh.Remove(document) || !Snapshots.ContainsKey(document))
                {
                    Pending.Remove(document);
                    Refresh(document);
                    return;
                }

                if (!Pending.TryGetValue(document, out var edits) || edits.Count == 0)
                {
                    return;
                }

                // The queue is taken out before dialogs are shown, so edits queued during
                // processing are not mixed into this run.
                Pending.Remove(document);
                _processing = true;

                foreach (var edit in edits.Values)
                {
                    // When two queued edits share the same old type, it is not clear which new
                    // type the siblings should get, so both are skipped.
                    if (edits.Values.Count(other => other.OldTypeId.Equals(edit.OldTypeId)) != 1)
                    {
                        continue;
                    }

                    var source = document.GetElement(edit.SourceId) as AssemblyInstance;
                    // If the source was deleted or switched back to its old type since queuing,
                    // the edit no longer applies.
                    if (source == null || source.GetTypeId().Equals(edit.OldTypeId))
                    {
                        continue;
                    }

                    // Siblings are reread and filtered again, because some may have been deleted
                    // or changed type since the edit was queued.
                    var siblings = edit.SiblingIds.Select(id => document.GetElement(id) as AssemblyInstance)
                        .Where(a => a != null && a.GetTypeId().Equals(edit.OldTypeId)).ToList();
                    if (siblings.Count == 0)
                    {
                        continue;
                    }

                    var dialog = new telretiaDialog("AssemblyEditTest_Title".Translate(), "AssemblyEdit.Confirm", TaskDialogIcon.TaskDialogIconNone)
                    {
                        MainInstruction = "AssemblyEditTest_Question".Translate(siblings.Count.ToString(), edit.OldName),
                        MainContent = "AssemblyEditTest_Details".Translate(),
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel
                    };
                    var result = dialog.ShowDialog();
                    // Yes applies the type to the siblings, No opens the rename window for the new
                    // type, and Cancel leaves everything as it is.
                    if (result == TaskDialogResult.Yes)
                    {
                        // The failure toast below is shown only if an exception escapes while the
                        // siblings are being changed.
                        showFailure = true;
                        ApplyToSiblings(document, source, siblings, edit);
                        showFailure = false;
                    }
                    else if (result == TaskDialogResult.No)
                    {
                        // The rename window receives the current type name and calls TryRename
                        // with the name the user enters.
                        new AssemblyNameWindow(source.AssemblyTypeName, name => TryRename(document, source.Id, name)).ShowDialog();
                    }
                }
            }
            catch (Exception ex)
            {
                Pending.Remove(document);
                Logger.Write(ex, LogLevel.Error);
                if (showFailure)
                {
                    ShowMessage("AssemblyEditTest_ApplyFailed");
                }
            }
            finally
            {
                // The snapshot is rebuilt only when edits were actually processed, so the add-in's
                // own type changes become the new baseline before the flag is released.
                if (_processing)
                {
                    try
                    {
                        Refresh(document);
                    }
                    catch (Exception ex)
                    {
                        // If the rebuild fails, all state for the document is dropped and rebuilt
                        // on the next call.
                        Clear(document);
                        Logger.Write(ex, LogLevel.Error);
                    }
                    finally
                    {
                        _processing = false;
                    }
                }
            }
        }

        private static List<AssemblyInstance> GetAssemblies(Document document)
        {
            // Collects every assembly instance in the document, of any type.
            return new FilteredElementCollector(document).OfClass(typeof(AssemblyInstance)).Cast<AssemblyInstance>().ToList();
        }

        /// <summary>
        /// Moves the siblings to the source's new type inside one transaction group, falling back
        /// to member replacement when the type change is blocked, then swaps the type names so the
        /// new type carries the old name.
        /// </summary>
        private static void ApplyToSiblings(Document document, AssemblyInstance source, List<AssemblyInstance> siblings, PendingEdit edit)
        {
            var sourceId = source.Id;
            var targetTypeId = source.GetTypeId();
            // Involved instances are all instances of the old or the new type; for example the
            // source plus two siblings of type A and one other instance already of the new type
            // gives four ids.
            var involvedIds = new HashSet<long>(GetAssemblies(document).Where(a => a.GetTypeId().Equals(targetTypeId) || a.GetTypeId().Equals(edit.OldTypeId)).Select(a => a.Id.ToLongValue()));

            var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Where(v => involvedIds.Contains(v.AssociatedAssemblyInstanceId.ToLongValue())).ToList();
            // Views may belong to at most one involved instance; views of two different instances
            // stop the operation with a warning toast before anything is changed.
            if (views.Select(v => v.AssociatedAssemblyInstanceId.ToLongValue()).Distinct().Count() > 1)
            {
                ShowMessage("AssemblyEditTest_ViewConflict");
                return;
            }

            // Maps element id to UniqueId for every view, view dependent, viewport and schedule
            // placement; VerifyPreserved later requires each id to resolve to the same UniqueId.
            var protectedElements = new Dictionary<long, string>();
            foreach (var view in views)
            {
                protectedElements[view.Id.ToLongValue()] = view.UniqueId;
                foreach (var id in view.GetDependentElements(null))
                {
                    var element = document.GetElement(id);
                    if (element != null)
                    {
                        protectedElements[id.ToLongValue()] = element.UniqueId;
                    }
                }
            }

            var viewIds = views.Select(v => v.Id).ToList();
            var assemblyIds = siblings.Select(a => a.Id).ToList();
            // Each involved instance first maps to itself; entries change only where a type change
            // returns a different instance id.
            var resultingAssemblyIds = involvedIds.ToDictionary(id => id, id => id.ToElementIdValue());
            // Remembers which instance each view belonged to, so the association can be checked
            // against the resulting instance.
            var viewOwners = views.ToDictionary(v => v.Id.ToLongValue(), v => v.AssociatedAssemblyInstanceId.ToLongValue());

            // Viewports and schedule sheet instances reference the exact View ID and are not returned by View.GetDependentElements.
            var viewIdValues = new HashSet<long>(viewIds.Select(id => id.ToLongValue()));
            foreach (var viewport in new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => viewIdValues.Contains(v.ViewId.ToLongValue())))
            {
                protectedElements[viewport.Id.ToLongValue()] = viewport.UniqueId;
            }

            foreach (var scheduleSheet in new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(s => viewIdValues.Contains(s.ScheduleId.ToLongValue())))
            {
                protectedElements[scheduleSheet.Id.ToLongValue()] = scheduleSheet.UniqueId;
            }

            // The group merges all inner transactions into one undo step through Assimilate, and
            // is rolled back as a whole on any exception.
            var transaction = new TransactionGroup(document, "AssemblyEditTest_ApplyTransaction".Translate());
            try
            {
                transaction.Start();

                var didReplaceMembers = false;
                using (var main = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate()))
                {
                    main.Start();
                    // The returned preprocessor records whether a rollback was caused only by
                    // members blocking the type change.
                    var failures = ConfigureFailures(main);

                    foreach (var assemblyId in assemblyIds)
                    {
                        var sibling = document.GetElement(assemblyId) as AssemblyInstance ?? throw new InvalidOperationException("Assembly instance is unavailable before the type change.");
                        var returnedTypeId = sibling.ChangeTypeId(targetTypeId);
                        // A null or invalid returned id means the instance kept its id; otherwise
                        // the returned id is taken as the resulting instance.
                        var resultingInstanceId = returnedTypeId == null || returnedTypeId.Equals(ElementId.InvalidElementId) ? assemblyId : returnedTypeId;
                        resultingAssemblyIds[assemblyId.ToLongValue()] = resultingInstanceId;
                        Logger.Write($"Assembly edit type change: original instance {assemblyId.ToLongValue()}, returned id {returnedTypeId.ToLongValue()}, resulting instance {resultingInstanceId.ToLongValue()}.", LogLevel.Debug);
                    }

                    // A rolled-back type change is retried by member replacement only when the
                    // sole error was the blocking-members failure; any other error aborts.
                    if (main.Commit() != TransactionStatus.Committed)
                    {
                        if (!failures.CanReplaceMembers)
                        {
                            throw new InvalidOperationException("Assembly type change was rolled back.");
                        }

                        didReplaceMembers = true;
                    }
                }

                // The source is read again by id after the transaction, and the operation aborts
                // if it no longer exists.
                source = document.GetElement(sourceId) as AssemblyInstance ?? throw new InvalidOperationException("Source assembly is unavailable after the type change.");

                if (didReplaceMembers)
                {
                    Logger.Write("Assembly edit is retrying the blocked type change by replacing members in the existing assembly instances.", LogLevel.Info);
                    foreach (var assemblyId in assemblyIds)
                    {
                        var sibling = document.GetElement(assemblyId) as AssemblyInstance ?? throw new InvalidOperationException("Assembly instance is unavailable before member replacement.");
                        // Each sibling keeps its own instance, and therefore its views, while its
                        // members are replaced with a copy of the source's members.
                        ReplaceAssemblyMembers(document, source, sibling, protectedElements, involvedIds);
                        // After member replacement the resulting instance is the original one,
                        // overriding any id recorded during the rolled-back type change.
                        resultingAssemblyIds[assemblyId.ToLongValue()] = assemblyId;
                    }
                }

                // Checks after the type change and before renaming, so a lost view or a wrong type
                // aborts before the names are touched.
                VerifyPreserved(document, protectedElements, viewOwners, resultingAssemblyIds, assemblyIds.Append(sourceId).ToList(), targetTypeId);

                using (var rename = new Transaction(document, "AssemblyEditTest_RenameTransaction".Translate()))
                {
                    rename.Start();
                    ConfigureFailures(rename);
                    if (document.GetElement(edit.OldTypeId) is AssemblyType oldType)
                    {
                        var workingName = source.AssemblyTypeName;
                        // The new type first gets a unique temporary name, so the old type can
                        // take the new type's name without a duplicate name in between.
                        source.AssemblyTypeName = Guid.NewGuid().ToString();
                        oldType.Name = workingName;
                    }

                    // The new type ends up with the old type's name; for example old "A" and new
                    // "A 2" give old "A 2" and new "A".
                    source.AssemblyTypeName = edit.OldName;
                    if (rename.Commit() != TransactionStatus.Committed)
                    {
                        throw new InvalidOperationException("Assembly rename was rolled back.");
                    }
                }

                VerifyPreserved(document, protectedElements, viewOwners, resultingAssemblyIds, assemblyIds.Append(sourceId).ToList(), targetTypeId);

                // Assimilate merges the committed inner transactions into a single entry; anything
                // other than Committed is treated as a failure.
                if (transaction.Assimilate() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Assembly transaction group was not committed.");
                }

                Logger.Write($"Assembly edit updated {siblings.Count} siblings; checked {protectedElements.Count} protected elements.", LogLevel.Info);
            }
            catch (Exception ex)
            {
                // Only a group that is still started is rolled back; this undoes every inner
                // transaction already committed in it.
                if (transaction.GetStatus() == TransactionStatus.Started)
                {
                    transaction.RollBack();
                }

                Logger.Write(ex, LogLevel.Error);
                ShowMessage("AssemblyEditTest_ApplyFailed");
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        /// <summary>
        /// Synchronize the existing instance by copying a temporary instance from the source,
        /// moving its members into the target and deleting every obsolete member.
        /// </summary>
        private static void ReplaceAssemblyMembers(Document document, AssemblyInstance source, AssemblyInstance target, Dictionary<long, string> protectedElements, HashSet<long> involvedIds)
        {
            var sourceId = source.Id;
            var targetId = target.Id;
            var targetUniqueId = target.UniqueId;
            var targetTransform = target.GetTransform();

            // Maps the source's placement onto the target's, so the copy lands where the target
            // sits; for a source at x 0 and a target at x 10 with equal rotation this is a shift
            // of 10 along x.
            var copyTransform = targetTransform.Multiply(source.GetTransform().Inverse);
            // The current members become obsolete once the copied members are assigned.
            var obsoleteMemberIds = target.GetMemberIds().ToList();
            var obsoleteMemberSet = new HashSet<ElementId>(obsoleteMemberIds);

            LogAssemblyMembers(document, target);

            var obsoleteRoots = new List<ElementId>();
            // Each member is followed up its SuperComponent chain to its root family instance, so
            // only top-level members are deleted and nested ones are not deleted separately.
            foreach (var memberId in obsoleteMemberIds)
            {
                var member = document.GetElement(memberId) ?? throw new InvalidOperationException("An obsolete assembly member is unavailable.");
                var chain = new HashSet<ElementId> { memberId };
                while (member is FamilyInstance family && family.SuperComponent != null)
                {
                    var nestedParent = family.SuperComponent;
                    // A parent seen twice in one chain means the hierarchy loops, and the walk
                    // would never end.
                    if (!chain.Add(nestedParent.Id))
                    {
                        throw new InvalidOperationException("An obsolete assembly member has a cyclic family hierarchy.");
                    }

                    // A parent in no assembly or in the target is acceptable; a parent in another
                    // assembly would be affected by the deletion.
                    if (!nestedParent.AssemblyInstanceId.Equals(ElementId.InvalidElementId) && !nestedParent.AssemblyInstanceId.Equals(targetId))
                    {
                        throw new InvalidOperationException($"Assembly member {memberId.ToLongValue()} belongs to family instance {nestedParent.Id.ToLongValue()} in another assembly.");
                    }

                    member = nestedParent;
                }

                // The root must itself be a target member, otherwise deleting it would remove
                // elements outside the target.
                if (!obsoleteMemberSet.Contains(member.Id))
                {
                    throw new InvalidOperationException($"Assembly member {memberId.ToLongValue()} belongs to root family instance {member.Id.ToLongValue()} outside the target assembly.");
                }

                // A member that is its own root is deleted directly; nested members are left out
                // because they have a parent.
                if (member.Id.Equals(memberId))
                {
                    obsoleteRoots.Add(memberId);
                }
            }

            if (obsoleteRoots.Count == 0)
            {
                throw new InvalidOperationException("Target assembly has no independently replaceable members.");
            }

            ElementId temporaryAssemblyId;
            using (var temporary = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate()))
            {
                temporary.Start();
                ConfigureFailures(temporary);
                using var copyOptions = new CopyPasteOptions();
                // Copying the source instance yields a temporary assembly of the source's type and
                // its member copies, placed at the target.
                var copiedElementIds = ElementTransformUtils.CopyElements(document, new List<ElementId> { source.Id }, document, copyTransform, copyOptions);
                // Regenerates so the copied assembly and its members can be read before the count
                // check.
                document.Regenerate();
                var temporaryAssemblies = copiedElementIds.Where(id => document.GetElement(id) is AssemblyInstance).ToList();
                if (temporaryAssemblies.Count != 1)
                {
                    throw new InvalidOperationException("Copying the source did not produce exactly one temporary assembly instance.");
                }

                temporaryAssemblyId = temporaryAssemblies[0];
                if (temporary.Commit() != TransactionStatus.Committed)
                {
                    throw new InvalidOperationException("Copying the source assembly was rolled back.");
                }
            }

            var temporaryAssembly = document.GetElement(temporaryAssemblyId) as AssemblyInstance ?? throw new InvalidOperationException("The temporary assembly is unavailable after copying.");
            // The copy must match the source in type and member count before its members are used
            // as replacements.
            if (!temporaryAssembly.GetTypeId().Equals(source.GetTypeId()) || temporaryAssembly.GetMemberIds().Count != source.GetMemberIds().Count)
            {
                throw new InvalidOperationException("The temporary assembly does not match the source assembly.");
            }

            LogAssemblyMembers(document, temporaryAssembly);
            var copiedMemberIds = temporaryAssembly.GetMemberIds().ToList();
            if (copiedMemberIds.Count == 0)
            {
                throw new InvalidOperationException("The copied assembly has no replacement members.");
            }

            using var replace = new Transaction(document, "AssemblyEditTest_ApplyTransaction".Translate());
            replace.Start();
            ConfigureFailures(replace);
            // Disassembling frees the copied members from the temporary assembly so they can be
            // assigned to the target.
            var temporaryDeletedIds = temporaryAssembly.Disassemble();
            LogAssemblyMembers(document, target);
            // The copied members replace the target's member list, so the old members are no
            // longer part of the target.
            target.SetMemberIds(copiedMemberIds);
            document.Regenerate();
            // The transform captured before the swap is applied again, so the target keeps its
            // placement.
            target.SetTransform(targetTransform);
            // Only the obsolete roots are requested; Delete returns every element it removed,
            // including dependents.
            var deleted = document.Delete(obsoleteRoots);
            var hasDestructiveDeletion = false;
            LogAssemblyMembers(document, document.GetElement(targetId) as AssemblyInstance);
            // Each deleted element is checked against the protected documentation, the involved
            // instances, the disassembled copy and the new members; any match makes the
            // replacement destructive.
            foreach (var deletedId in deleted)
            {
                var reasons = new List<string>();
                if (protectedElements.ContainsKey(deletedId.ToLongValue()))
                {
                    reasons.Add("protected assembly documentation (view, view-dependent element, viewport or schedule placement)");
                }

                if (involvedIds.Contains(deletedId.ToLongValue()))
                {
                    reasons.Add("assembly instance of the original or requested type");
                }

                if (temporaryDeletedIds.Contains(deletedId))
                {
                    reasons.Add("element returned by disassembling the temporary source copy");
                }

                if (copiedMemberIds.Contains(deletedId))
                {
                    reasons.Add("copied source member assigned to the target assembly");
                }

                if (reasons.Count > 0)
                {
                    hasDestructiveDeletion = true;
                    Logger.Write($"Assembly edit deletion conflict: source instance {sourceId.ToLongValue()}, target instance {targetId.ToLongValue()}, temporary copy {temporaryAssemblyId.ToLongValue()}, element {deletedId.ToLongValue()}; protection reasons: {string.Join("; ", reasons)}. Obsolete member: {obsoleteMemberSet.Contains(deletedId)}; obsolete root: {obsoleteRoots.Contains(deletedId)}.", LogLevel.Warning);
                }
            }

            if (hasDestructiveDeletion)
            {
                Logger.Write($"Assembly edit deletion blocked for target instance {targetId.ToLongValue()}: requested obsolete roots {string.Join(", ", obsoleteRoots.Select(id => id.ToLongValue()))}; Revit returned {deleted.Count} deleted elements. Member replacement will be rolled back.", LogLevel.Warning);
                // Throwing leaves this transaction uncommitted, and the enclosing group in
                // ApplyToSiblings rolls everything back.
                throw new InvalidOperationException("Deleting obsolete assembly members would remove protected documentation, assemblies or replacement members.");
            }

            document.Regenerate();
            var result = document.GetElement(targetId);
            // The target must still resolve to the same UniqueId, proving the original instance
            // survived rather than a replacement with the same id.
            if (result?.UniqueId != targetUniqueId)
            {
                throw new InvalidOperationException("Member replacement did not preserve the target assembly instance.");
            }

            if (replace.Commit() != TransactionStatus.Committed)
            {
                throw new InvalidOperationException("Assembly member replacement was rolled back.");
            }

            Logger.Write($"Assembly edit replaced {obsoleteMemberIds.Count} members of instance {targetId.ToLongValue()} with {copiedMemberIds.Count} copied source members, including nested families.", LogLevel.Info);
        }

        /// <summary>
        /// Throws on the first broken rule, so the caller's group is rolled back instead of
        /// committing a partial result.
        /// </summary>
        private static void VerifyPreserved(Document document, Dictionary<long, string> protectedElements, Dictionary<long, long> viewOwners, Dictionary<long, ElementId> resultingAssemblyIds, List<ElementId> assemblyIds, ElementId targetTypeId)
        {
            foreach (var pair in protectedElements)
            {
                // Each protected id must still resolve to an element with its recorded UniqueId; a
                // missing element or a reused id both fail.
                if (document.GetElement(pair.Key.ToElementIdValue())?.UniqueId != pair.Value)
                {
                    throw new InvalidOperationException($"Existing assembly documentation element {pair.Key} was lost.");
                }
            }

            foreach (var pair in viewOwners)
            {
                // The lookup cannot miss, because every view owner is an involved instance and
                // every involved id was added to resultingAssemblyIds.
                var resultingOwner = resultingAssemblyIds[pair.Value];
                if (!(document.GetElement(pair.Key.ToElementIdValue()) is View view) || !view.AssociatedAssemblyInstanceId.Equals(resultingOwner))
                {
                    throw new InvalidOperationException($"Assembly view {pair.Key} lost its association with resulting instance {resultingOwner.ToLongValue()}.");
                }
            }

            // The source and every sibling, through their resulting ids, must now have the
            // requested type.
            foreach (var assemblyId in assemblyIds)
            {
                var resultingId = resultingAssemblyIds[assemblyId.ToLongValue()];
                var assembly = document.GetElement(resultingId) as AssemblyInstance;
                if (assembly == null || !assembly.GetTypeId().Equals(targetTypeId))
                {
                    throw new InvalidOperationException($"Resulting assembly instance {resultingId.ToLongValue()} did not receive the requested type.");
                }
            }
        }

        /// <summary>
        /// Called by the rename window; returns true only when the rename committed, and logs and
        /// returns false on any failure.
        /// </summary>
        private static bool TryRename(Document document, ElementId sourceId, string name)
        {
            using (var rename = new Transaction(document, "AssemblyEditTest_RenameTransaction".Translate()))
            {
                try
                {
                    var status = rename.Start();
                    if (status != TransactionStatus.Started)
                    {
                        Logger.Write($"Assembly rename could not start its transaction. Element: {sourceId.ToLongValue()}.", LogLevel.Error);
                        return false;
                    }

                    // The cast throws if the source is no longer an assembly instance; the catch
                    // rolls back and returns false.
                    ConfigureFailures(rename);
                    ((AssemblyInstance)document.GetElement(sourceId)).AssemblyTypeName = name;
                    status = rename.Commit();
                    if (status != TransactionStatus.Committed)
                    {
                        Logger.Write($"Assembly rename was not committed. Element: {sourceId.ToLongValue()}; status: {status}.", LogLevel.Error);
                    }

                    return status == TransactionStatus.Committed;
                }
                catch (Exception ex)
                {
                    if (rename.GetStatus() == TransactionStatus.Started)
                    {
                        rename.RollBack();
                    }

                    Logger.Write(ex, LogLevel.Warning);
                    return false;
                }
            }
        }

        /// <summary>
        /// Every transaction of this service uses the same failure handling and gets its own
        /// preprocessor, so the flags never leak between transactions.
        /// </summary>
        private static RollBackOnFailure ConfigureFailures(Transaction transaction)
        {
            var preprocessor = new RollBackOnFailure();
            var options = transaction.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(preprocessor);
            // After a rollback the failures are cleared rather than left for the user to handle.
            options.SetClearAfterRollback(true);
            transaction.SetFailureHandlingOptions(options);
            return preprocessor;
        }

        /// <summary>
        /// Deletes warnings and turns any error into a rollback, remembering whether the errors
        /// were only the assembly type-change blocker.
        /// </summary>
        private sealed class RollBackOnFailure : IFailuresPreprocessor
        {
            private bool _blockedByMembers;
            private bool _otherErrors;

            /// <summary>
            /// True only if at least one blocking-members error occurred and no other error did;
            /// the flags persist across repeated calls for the same transaction.
            /// </summary>
            internal bool CanReplaceMembers => _blockedByMembers && !_otherErrors;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                var failures = failuresAccessor.GetFailureMessages();
                var hasErrors = false;
                foreach (var failure in failures)
                {
                    var severity = failure.GetSeverity();
                    if (severity == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(failure);
                    }
                    else if (severity == FailureSeverity.Error || severity == FailureSeverity.DocumentCorruption)
                    {
                        var failureId = failure.GetFailureDefinitionId();
                        if (severity == FailureSeverity.Error && failureId.Equals(BuiltInFailures.AssemblyFailures.SomeElementsPreventAssemblyTypeChange))
                        {
                            _blockedByMembers = true;
                        }
                        else
                        {
                            _otherErrors = true;
                        }

                        Logger.Write($"Assembly edit rollback: Revit failure {failureId.Guid}, severity {severity}, description '{failure.GetDescriptionText()}'. Failing elements: {string.Join(", ", failure.GetFailingElementIds().Select(elementId => elementId.ToLongValue()))}. Additional elements: {string.Join(", ", failure.GetAdditionalElementIds().Select(elementId => elementId.ToLongValue()))}.", LogLevel.Error);
                        foreach (var id in failure.GetFailingElementIds().Concat(failure.GetAdditionalElementIds()).Distinct())
                        {
                            LogElement(failuresAccessor.GetDocument(), id, "Reported failure element");
                        }

                        hasErrors = true;
                    }
                }

                // A single error of any kind rolls the whole transaction back; with only warnings
                // the transaction continues.
                return hasErrors ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Calls to this method, including their argument expressions, are compiled only in DEBUG
        /// builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void LogAssemblyMembers(Document document, AssemblyInstance assembly)
        {
            var seen = new HashSet<ElementId>();
            // Walks the member tree depth first through subcomponents; the seen set logs each
            // element once even if it is reached twice.
            var stack = new Stack<ElementId>(assembly.GetMemberIds());
            Logger.Write($"Assembly edit member diagnostics for instance {assembly.Id.ToLongValue()}.", LogLevel.Debug);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (!seen.Add(id))
                {
                    continue;
                }

                LogElement(document, id, "Assembly member or nested candidate");
                if (document.GetElement(id) is FamilyInstance family)
                {
                    foreach (var childId in family.GetSubComponentIds())
                    {
                        stack.Push(childId);
                    }
                }
            }
        }

        /// <summary>
        /// Never throws, so diagnostics cannot abort the operation being logged.
        /// </summary>
        private static void LogElement(Document document, ElementId id, string context)
        {
            try
            {
                var element = document.GetElement(id);
                if (element == null)
                {
                    Logger.Write($"Assembly edit {context}: element {id.ToLongValue()} is unavailable.", LogLevel.Debug);
                    return;
                }

                var family = element as FamilyInstance;
                Logger.Write($"Assembly edit {context}: element {id.ToLongValue()}, class '{element.GetType().Name}', category '{element.Category?.Name}', parent {family?.SuperComponent?.Id?.ToLongValue()}, host {family?.Host?.Id?.ToLongValue()}, assembly {element.AssemblyInstanceId.ToLongValue()}.", LogLevel.Debug);
            }
            catch (Exception ex)
            {
                Logger.Write($"Assembly edit {context}: optional diagnostics for element {id.ToLongValue()} are unavailable.", LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Only the view-conflict message is shown as a warning; all other keys use the info style.
        /// </summary>
        private static void ShowMessage(string key)
        {
            ToastService.Show(
                "AssemblyEditTest_Title".Translate(),
                key.Translate(),
                durationSeconds: 6,
                kind: key == "AssemblyEditTest_ViewConflict" ? ToastKind.Warning : ToastKind.Info);
        }

        /// <summary>
        /// Snapshot entry holding an instance's type id and name at the last refresh.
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
        /// A queued edit: the instance that changed type, its previous type and name, and the other
        /// instances that had that type when it was queued.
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
}
