/*
 * Plain data that ChatRevitContext hands to ChatContext for one turn: the live state of every open
 * document, with counts by category id only, and the model-change and failure events retained for
 * each document. Index values count from 1 per document and epoch; ChangeCount and FailureCount
 * are the totals so far, so a reader can tell how many events fell out of the retained lists.
 */
using System;
using System.Collections.Generic;

namespace telretia.Modules.Chat
{
    /// <summary>Live Revit state captured on the Revit thread for one chat turn.</summary>
    internal sealed class ChatLiveSnapshot
    {
        /// <summary>False when the state could not be read; ChatContext then reports no live context.</summary>
        internal bool Available { get; set; }

        /// <summary>Changes when the change history restarts (a new Revit session).</summary>
        internal string Epoch { get; set; }

        /// <summary>Key of the active document, or null when none is active.</summary>
        internal string ActiveDocumentKey { get; set; }

        internal List<ChatDocumentSnapshot> Documents { get; set; } = new List<ChatDocumentSnapshot>();
    }

    /// <summary>One open document; view, element, type and selection data only for the active one.</summary>
    internal sealed class ChatDocumentSnapshot
    {
        /// <summary>Identity of the document (path or title with instance); only hashed before it is sent.</summary>
        internal string Key { get; set; }

        /// <summary>Document title; only aliased before it is sent.</summary>
        internal string Label { get; set; }

        internal Dictionary<string, object> Facts { get; set; } = new Dictionary<string, object>();
        internal Dictionary<string, object> ViewFacts { get; set; }
        internal string ViewKey { get; set; }
        internal Dictionary<long, int> Elements { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> Types { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> Selection { get; set; } = new Dictionary<long, int>();

        /// <summary>Current document warnings counted by built-in failure symbol.</summary>
        internal Dictionary<string, int> Warnings { get; set; } = new Dictionary<string, int>();

        internal List<ChatModelChange> Changes { get; set; } = new List<ChatModelChange>();
        internal int ChangeCount { get; set; }
        internal string HistoryEpoch { get; set; }
        internal List<ChatFailureEvent> Failures { get; set; } = new List<ChatFailureEvent>();
        internal int FailureCount { get; set; }
        internal string FailureEpoch { get; set; }
    }

    /// <summary>One document-changed event, from DocumentChangeTracker.HistoryEntry.</summary>
    internal sealed class ChatModelChange
    {
        internal int Index { get; set; }
        internal DateTime OccurredUtc { get; set; }

        /// <summary>TransactionCommitted, TransactionUndone or TransactionRedone; null when not captured.</summary>
        internal string Operation { get; set; }

        internal IEnumerable<string> Transactions { get; set; } = new List<string>();
        internal Dictionary<long, int> Added { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> Modified { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> Deleted { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> AddedTypes { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> ModifiedTypes { get; set; } = new Dictionary<long, int>();
        internal Dictionary<long, int> DeletedTypes { get; set; } = new Dictionary<long, int>();
    }

    /// <summary>Failures of one type and severity seen in one failure-processing pass.</summary>
    internal sealed class ChatFailureEvent
    {
        internal int Index { get; set; }
        internal DateTime OccurredUtc { get; set; }
        internal string Transaction { get; set; }

        /// <summary>FailureSeverity name, e.g. Warning, Error or DocumentCorruption.</summary>
        internal string Severity { get; set; }

        /// <summary>Built-in failure symbol, the same text FindFailureSymbol returns.</summary>
        internal string Type { get; set; }

        internal int Messages { get; set; }
        internal int FailingElements { get; set; }
        internal Dictionary<long, int> Categories { get; set; } = new Dictionary<long, int>();
        internal bool CommitRequested { get; set; }
    }
}
