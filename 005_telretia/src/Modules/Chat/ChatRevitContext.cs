/*
 * Connects the chat to the running Revit session. The chat window asks for the live state with
 * RequestAsync from any thread; the request waits in a queue until ProcessPending, called on Revit's
 * Idling event, reads every open document on the Revit thread and completes it with a
 * ChatLiveSnapshot. Failure-processing passes are recorded per document by RecordFailures as
 * counts by failure symbol and category, with no failure text; the texts are only kept in memory
 * so FindFailureSymbol can name a failure that a journal line describes. The first capture of a
 * document seeds DocumentChangeTracker with the categories of its elements, which switches on
 * category counts for its later change events. Chat needs the licensed feature "rx";
 * UpdateLicenseState raises LicenseUnavailable when it goes away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Security;

namespace telretia.Modules.Chat
{
    internal static class ChatRevitContext
    {
        internal const string RequiredFeatureKey = "rx";

        /// <summary>Newest failure events kept per document; older ones are dropped, the count goes on.</summary>
        private const int MaxFailureEvents = 200;

        /// <summary>Newest model changes handed over per document.</summary>
        private const int MaxModelChanges = 200;

        /// <summary>
        /// Guards PendingRequests, FailureHistories, TrackedDocuments, DescriptionSymbols and the
        /// registry-loaded flag. Long work such as Capture and the registry read runs outside it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Filled by RequestAsync and drained all at once by ProcessPending or CancelPending. A
        /// request taken out by one of them is no longer reachable from here.
        /// </summary>
        private static readonly List<TaskCompletionSource<ChatLiveSnapshot>> PendingRequests = new List<TaskCompletionSource<ChatLiveSnapshot>>();
        /// <summary>
        /// Keyed by the Document instance. An entry is created lazily by RecordFailures or Capture
        /// and dropped only by ClearFailureHistory.
        /// </summary>
        private static readonly Dictionary<Document, FailureHistory> FailureHistories = new Dictionary<Document, FailureHistory>();
        /// <summary>
        /// Documents whose element categories have already been handed to DocumentChangeTracker.
        /// Removing a document here makes the next Capture seed it again.
        /// </summary>
        private static readonly HashSet<Document> TrackedDocuments = new HashSet<Document>();

        /// <summary>Failure description text to failure symbol, filled from observed failures and the registry.</summary>
        private static readonly Dictionary<string, string> DescriptionSymbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before the registry is read, so the read is attempted at most once per process, even
        /// if it throws.
        /// </summary>
        private static bool _registryDescriptionsLoaded;
        /// <summary>
        /// Built on first use by SymbolOf or LoadRegistryDescriptions. The Lazy default mode makes
        /// concurrent first uses share one build.
        /// </summary>
        private static readonly Lazy<Dictionary<Guid, string>> BuiltInFailureSymbols = new Lazy<Dictionary<Guid, string>>(GetBuiltInFailureSymbols);

        /// <summary>
        /// Starts false. If the feature is already unavailable on the first UpdateLicenseState
        /// call, nothing is cancelled or raised; the state only counts as lost after it was once
        /// seen as enabled.
        /// </summary>
        private static bool LicenseWasEnabled;

        internal static event Action LicenseUnavailable;

        internal static bool IsEnabled => LicenseService.IsFeatureAvailable(RequiredFeatureKey);

        /// <summary>
        /// Epoch is a fresh GUID for each history object. When ClearFailureHistory drops a history
        /// and a new one is created, its epoch differs, so a reader can tell the numbering
        /// restarted. Count is the total number of events ever recorded, while Events keeps only
        /// the newest ones.
        /// </summary>
        private sealed class FailureHistory
        {
            internal string Epoch = Guid.NewGuid().ToString("N");
            internal int Count;
            internal readonly List<ChatFailureEvent> Events = new List<ChatFailureEvent>();
        }

        /// <summary>
        /// Returns IsEnabled. When the feature goes from available to unavailable, pending requests
        /// are cancelled, the failure history is cleared and LicenseUnavailable is raised.
        /// </summary>
        internal static bool UpdateLicenseState()
        {
            bool enabled = IsEnabled;
            // Only a transition does any work. Repeated calls with an unchanged state just return
            // it.
            if (enabled == LicenseWasEnabled) return enabled;
            LicenseWasEnabled = enabled;
            if (!enabled)
            {
                // Order matters: waiting chat requests end as cancelled before histories are wiped
                // and listeners are told. Clearing with null also empties TrackedDocuments, so
                // tracker seeding starts over if the feature returns.
                CancelPending();
                ClearFailureHistory(null);
                LicenseUnavailable?.Invoke();
            }
            return enabled;
        }

        /// <summary>
        /// Queues a request for the live state; it completes at the next ProcessPending, or is
        /// cancelled with the token.
        /// </summary>
        internal static Task<ChatLiveSnapshot> RequestAsync(CancellationToken cancellationToken)
        {
            // A token that is already cancelled gets a cancelled task at once, and nothing is
            // queued.
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<ChatLiveSnapshot>(cancellationToken);

            // RunContinuationsAsynchronously keeps the awaiting chat code from running inline
            // inside TrySetResult on the Revit thread during ProcessPending.
            var request = new TaskCompletionSource<ChatLiveSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The request is queued before the token is registered. If the token fires in between,
            // Register runs the callback at once and still removes it.
            lock (SyncRoot) PendingRequests.Add(request);
            if (cancellationToken.CanBeCanceled)
            {
                CancellationTokenRegistration registration = cancellationToken.Register(() =>
                {
                    // If ProcessPending already took the request, Remove finds nothing. Whichever
                    // of TrySetResult or TrySetCanceled runs first decides the outcome, and the
                    // other is ignored.
                    lock (SyncRoot) PendingRequests.Remove(request);
                    request.TrySetCanceled(cancellationToken);
                });
                // Disposes the registration however the task ends, so the token no longer holds
                // the callback.
                request.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
            }
            return request.Task;
        }

        /// <summary>
        /// Runs on the Revit thread. Does nothing while no request waits; otherwise one snapshot
        /// is read and given to every waiting request.
        /// </summary>
        internal static void ProcessPending(UIApplication application)
        {
            List<TaskCompletionSource<ChatLiveSnapshot>> requests;
            lock (SyncRoot)
            {
                // The common idle case returns here without touching Revit, so calling this on
                // every Idling event stays cheap.
                if (PendingRequests.Count == 0) return;
                // The list is copied and cleared under the lock, and the capture runs outside it.
                // Requests arriving during the capture wait for the next call.
                requests = PendingRequests.ToList();
                PendingRequests.Clear();
            }

            ChatLiveSnapshot snapshot;
            try
            {
                snapshot = Capture(application);
            }
            catch (Exception ex)
            {
                Logger.Write("Chat live context could not be read.", LogLevel.Warning);
                Logger.Write(ex, LogLevel.Warning);
                // A failed read still completes every taken request, with Available false and the
                // tracker's epoch, instead of leaving them waiting.
                snapshot = new ChatLiveSnapshot { Available = false, Epoch = DocumentChangeTracker.Epoch };
            }

            // Every request taken in this pass receives the same snapshot object.
            foreach (var request in requests) request.TrySetResult(snapshot);
        }

        /// <summary>
        /// Records one failure-processing pass: one event per failure symbol and severity, with the
        /// number of messages, failing elements and their categories.
        /// </summary>
        internal static void RecordFailures(FailuresProcessingEventArgs e)
        {
            try
            {
                FailuresAccessor accessor = e?.GetFailuresAccessor();
                Document document = accessor?.GetDocument();
                // Missing event args, accessor or document, and a pass with no messages, leave the
                // history untouched.
                if (document == null) return;
                IList<FailureMessageAccessor> messages = accessor.GetFailureMessages();
                if (messages.Count == 0) return;

                string transaction = accessor.GetTransactionName();
                bool commit = accessor.IsTransactionBeingCommitted();
                // One timestamp, transaction name and commit flag are shared by all events from
                // this pass.
                DateTime now = DateTime.UtcNow;
                var groups = new Dictionary<string, ChatFailureEvent>(StringComparer.Ordinal);
                var order = new List<ChatFailureEvent>();
                foreach (FailureMessageAccessor message in messages)
                {
                    string symbol = SymbolOf(message.GetFailureDefinitionId());
                    string severity = message.GetSeverity().ToString();
                    RememberDescription(message.GetDescriptionText(), symbol);
                    // Grouping key: for example, two warnings with one symbol plus one error with
                    // that same symbol give two events, the warning event with Messages 2.
                    string key = symbol + "\n" + severity;
                    if (!groups.TryGetValue(key, out ChatFailureEvent item))
                    {
                        item = new ChatFailureEvent
                        {
                            OccurredUtc = now,
                            Transaction = transaction,
                            Severity = severity,
                            Type = symbol,
                            CommitRequested = commit
                        };
                        groups[key] = item;
                        order.Add(item);
                    }
                    // Messages counts messages in the group, while FailingElements counts ids
                    // across them. A message naming three elements adds 1 and 3.
                    item.Messages++;
                    foreach (ElementId id in message.GetFailingElementIds())
                    {
                        item.FailingElements++;
                        // A failing element that no longer resolves, or has no category, is
                        // counted under category 0.
                        long category = document.GetElement(id)?.Category?.Id.Value ?? 0L;
                        item.Categories[category] = item.Categories.TryGetValue(category, out int count) ? count + 1 : 1;
                    }
                }

                lock (SyncRoot)
                {
                    if (!FailureHistories.TryGetValue(document, out FailureHistory history))
                        FailureHistories[document] = history = new FailureHistory();
                    foreach (ChatFailureEvent item in order)
                    {
                        // Indexes continue from the document's running Count. Example: with Count
                        // 199 and 199 stored events, a pass with 3 events gets indexes 200 to 202.
                        // The list grows to 202, the 2 oldest are removed, and Count stays 202.
                        item.Index = ++history.Count;
                        history.Events.Add(item);
                    }
                    if (history.Events.Count > MaxFailureEvents)
                        history.Events.RemoveRange(0, history.Events.Count - MaxFailureEvents);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        /// <summary>Forgets the failure history of one document, or of all documents for null.</summary>
        internal static void ClearFailureHistory(Document document)
        {
            lock (SyncRoot)
            {
                if (document == null)
                {
                    FailureHistories.Clear();
                    // Also forgets tracker seeding, so the next capture re-reads the document's
                    // categories.
                    TrackedDocuments.Clear();
                }
                else
                {
                    FailureHistories.Remove(document);
                    TrackedDocuments.Remove(document);
                }
            }
        }

        /// <summary>
        /// Returns the failure symbol whose known description occurs in the text (the longest one
        /// when several do), or null.
        /// </summary>
        internal static string FindFailureSymbol(string description)
        {
            if (string.IsNullOrWhiteSpace(description)) return null;
            // Runs outside the lock, since the registry read takes SyncRoot itself for each entry.
            LoadRegistryDescriptions();
            lock (SyncRoot)
            {
                string best = null;
                int bestLength = 0;
                foreach (var pair in DescriptionSymbols)
                {
                    // Case-insensitive substring match. Only a strictly longer key replaces the
                    // current best, so among equal-length matches the first one enumerated wins.
                    if (pair.Key.Length > bestLength && description.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        best = pair.Value;
                        bestLength = pair.Key.Length;
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// Unlike the token path, these requests are cancelled without a token.
        /// </summary>
        private static void CancelPending()
        {
            List<TaskCompletionSource<ChatLiveSnapshot>> requests;
            lock (SyncRoot)
            {
                requests = PendingRequests.ToList();
                PendingRequests.Clear();
            }
            foreach (var request in requests) request.TrySetCanceled();
        }

        private static ChatLiveSnapshot Capture(UIApplication application)
        {
            // Available is true even when there is no application; the snapshot then simply lists
            // no documents.
            var snapshot = new ChatLiveSnapshot { Available = true, Epoch = DocumentChangeTracker.Epoch };
            if (application?.Application == null) return snapshot;

            UIDocument active = application.ActiveUIDocument;
            Document activeDocument = active?.Document;
            foreach (Document document in application.Application.Documents)
            {
                // Invalid and linked documents are skipped entirely: no key, no seeding and no
                // history entry.
                if (document == null || !document.IsValidObject || document.IsLinked) continue;
                bool isActive = document == activeDocument;
                var item = new ChatDocumentSnapshot { Key = KeyOf(document), Label = document.Title };
                // Only a document that equals the active UI document sets ActiveDocumentKey. With
                // no active document it stays unset.
                if (isActive) snapshot.ActiveDocumentKey = item.Key;

                item.Facts["kind"] = document.IsFamilyDocument ? "family" : "project";
                item.Facts["workshared"] = document.IsWorkshared;
                item.Facts["cloud"] = document.IsModelInCloud;
                item.Facts["modified"] = document.IsModified;
                item.Facts["readOnly"] = document.IsReadOnly;

                Dictionary<long, long> categories = null;
                HashSet<long> typeIds = null;
                bool seed;
                // A document counts as unseeded until its categories have been given to
                // DocumentChangeTracker once.
                lock (SyncRoot) seed = !TrackedDocuments.Contains(document);
                // The full element scan runs only for the active document or a first-seen one.
                // Other documents skip the cost on later captures.
                if (isActive || seed)
                {
                    categories = new Dictionary<long, long>();
                    typeIds = new HashSet<long>();
                    foreach (Element element in new FilteredElementCollector(document))
                    {
                        long category = element.Category?.Id.Value ?? 0L;
                        // Despite its name, this map goes from element id to category id, with 0
                        // for none. typeIds marks which of those ids are element types, as
                        // DocumentChangeTracker receives them.
                        categories[element.Id.Value] = category;
                        bool isType = element is ElementType;
                        if (isType) typeIds.Add(element.Id.Value);
                        // A first-seen inactive document only builds the maps for seeding;
                        // per-category counts are filled for the active document alone.
                        if (!isActive) continue;
                        Dictionary<long, int> target = isType ? item.Types : item.Elements;
                        // Counts go to Types for ElementType instances and to Elements for
                        // everything else, keyed by category id.
                        target[category] = target.TryGetValue(category, out int count) ? count + 1 : 1;
                    }
                }
                if (seed)
                {
                    DocumentChangeTracker.RememberCategories(document, categories, typeIds);
                    // Marked only after RememberCategories returns, so an exception there leaves
                    // the document unseeded and it is retried on the next capture.
                    lock (SyncRoot) TrackedDocuments.Add(document);
                }

                if (isActive)
                {
                    View view = active.ActiveView;
                    if (view != null)
                    {
                        // The active view is identified by its UniqueId. Its type, scale and
                        // template flag are the only view facts given.
                        item.ViewKey = view.UniqueId;
                        item.ViewFacts = new Dictionary<string, object>
                        {
                            ["viewType"] = view.ViewType.ToString(),
                            ["scale"] = view.Scale,
                            ["template"] = view.IsTemplate
                        };
                    }
                    foreach (ElementId id in active.Selection.GetElementIds())
                    {
                        long category = document.GetElement(id)?.Category?.Id.Value ?? 0L;
                        // Selected ids that no longer resolve are counted under category 0, as
                        // with failing elements.
                        item.Selection[category] = item.Selection.TryGetValue(category, out int count) ? count + 1 : 1;
                    }
                }

                foreach (FailureMessage warning in document.GetWarnings())
                {
                    string symbol = SymbolOf(warning.GetFailureDefinitionId());
                    RememberDescription(warning.GetDescriptionText(), symbol);
                    // Warnings are counted per symbol; all non-built-in ones share one bucket.
                    // Their descriptions feed FindFailureSymbol as a side effect.
                    item.Warnings[symbol] = item.Warnings.TryGetValue(symbol, out int count) ? count + 1 : 1;
                }

                DocumentChangeTracker.Snapshot changes = DocumentChangeTracker.GetSnapshot(document);
                item.HistoryEpoch = changes.Epoch;
                item.ChangeCount = changes.ChangeEventCount;
                // Keeps the newest MaxModelChanges entries. With 250 entries, the first 50 are
                // skipped. The category counts are copied into new dictionaries and the
                // transaction names into a new list.
                item.Changes = changes.HistoryEntries
                    .Skip(Math.Max(0, changes.HistoryEntries.Count - MaxModelChanges))
                    .Select(entry => new ChatModelChange
                    {
                        Index = entry.ChangeEventIndex,
                        OccurredUtc = entry.ChangedAtUtc,
                        Operation = entry.Operation,
                        Transactions = entry.TransactionNames.ToList(),
                        Added = Copy(entry.AddedCategories),
                        Modified = Copy(entry.ModifiedCategories),
                        Deleted = Copy(entry.DeletedCategories),
                        AddedTypes = Copy(entry.AddedTypeCategories),
                        ModifiedTypes = Copy(entry.ModifiedTypeCategories),
                        DeletedTypes = Copy(entry.DeletedTypeCategories)
                    })
                    .ToList();

                lock (SyncRoot)
                {
                    if (!FailureHistories.TryGetValue(document, out FailureHistory history))
                        FailureHistories[document] = history = new FailureHistory();
                    item.FailureEpoch = history.Epoch;
                    item.FailureCount = history.Count;
                    // A new list is handed out, so later trimming in RecordFailures does not
                    // change this snapshot's list.
                    item.Failures = history.Events.ToList();
                }

                snapshot.Documents.Add(item);
            }
            return snapshot;
        }

        private static Dictionary<long, int> Copy(IReadOnlyDictionary<long, int> counts)
        {
            // A null count map becomes an empty dictionary, so consumers never see null here.
            return counts == null ? new Dictionary<long, int>() : counts.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>Saved documents are known by path; unsaved ones by title and instance.</summary>
        private static string KeyOf(Document document)
        {
            // An unsaved key adds the instance's identity hash code, so two unsaved documents with
            // the same title usually get different keys. That part changes when the instance
            // changes.
            return string.IsNullOrEmpty(document.PathName)
                ? "unsaved:" + document.Title + ":" + RuntimeHelpers.GetHashCode(document).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "path:" + document.PathName;
        }

        private static string SymbolOf(FailureDefinitionId id)
        {
            // A null id, or a Guid not found among the BuiltInFailures properties, falls back to
            // the shared "Non-built-in failure" label.
            if (id != null && BuiltInFailureSymbols.Value.TryGetValue(id.Guid, out string symbol)) return symbol;
            return "Non-built-in failure";
        }

        private static void RememberDescription(string description, string symbol)
        {
            // Text is trimmed before it is stored, and the generic label is never stored, so
            // FindFailureSymbol can only return a built-in symbol name. A later observation of the
            // same text overwrites the earlier symbol.
            if (string.IsNullOrWhiteSpace(description) || symbol == "Non-built-in failure") return;
            lock (SyncRoot) DescriptionSymbols[description.Trim()] = symbol;
        }

        /// <summary>Reads the description of every built-in failure once from the registry.</summary>
        private static void LoadRegistryDescriptions()
        {
            lock (SyncRoot)
            {
                // A concurrent caller that finds the flag already set returns at once, possibly
                // before the first caller has finished filling the map.
                if (_registryDescriptionsLoaded) return;
                _registryDescriptionsLoaded = true;
            }
            try
            {
                FailureDefinitionRegistry registry = Autodesk.Revit.ApplicationServices.Application.GetFailureDefinitionRegistry();
                foreach (var pair in BuiltInFailureSymbols.Value)
                {
                    // Each accessor is disposed after its description is read. A null registry or
                    // a missing definition gives no text and is skipped.
                    using (FailureDefinitionAccessor definition = registry?.FindFailureDefinition(new FailureDefinitionId(pair.Key)))
                    {
                        string text = definition?.GetDescriptionText();
                        if (!string.IsNullOrWhiteSpace(text))
                            lock (SyncRoot)
                                if (!DescriptionSymbols.ContainsKey(text.Trim())) DescriptionSymbols[text.Trim()] = pair.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Warning);
            }
        }

        /// <summary>Names every BuiltInFailures property as "Group.Name", keyed by its Guid.</summary>
        private static Dictionary<Guid, string> GetBuiltInFailureSymbols()
        {
            var result = new Dictionary<Guid, string>();
            // Groups and properties are visited in ordinal name order. When two properties share a
            // Guid, the first name in that order is the one kept.
            foreach (Type group in typeof(BuiltInFailures).GetNestedTypes(BindingFlags.Public).OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                foreach (PropertyInfo property in group.GetProperties(BindingFlags.Static | BindingFlags.Public)
                    .Where(x => x.PropertyType == typeof(FailureDefinitionId)).OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    try
                    {
                        // Static properties are read with a null target. A property that throws is
                        // logged and skipped, and the rest of the table is still built.
                        if (property.GetValue(null) is FailureDefinitionId id && !result.ContainsKey(id.Guid))
                            result.Add(id.Guid, group.Name + "." + property.Name);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(ex, LogLevel.Warning);
                    }
                }
            }
            return result;
        }
    }
}
