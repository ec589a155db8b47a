using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace telretia.Modules.Chat
{
    /// <summary>Collectable facts only; explanations and uncertainty remain in runtime memory.</summary>
    public sealed class ChatActivityReference
    {
        /// <summary>Original event time in UTC.</summary>
        public DateTime OccurredUtc { get; set; }

        /// <summary>Source ordering that does not depend on clock precision.</summary>
        public long Sequence { get; set; }

        /// <summary>Local event source.</summary>
        public string Source { get; set; } = "api";

        /// <summary>Stable typed document alias in this chat; never a title or path.</summary>
        public string DocumentAlias { get; set; }

        /// <summary>API name or collectable Revit journal-line hash.</summary>
        public string Tool { get; set; }

        /// <summary>Fully bounded transaction hashes without operation names or content.</summary>
        public List<string> TransactionHashes { get; set; } = new List<string>();

        /// <summary>Collectable failure type only, without dialog text.</summary>
        public string FailureType { get; set; }

        /// <summary>Collectable failure severity only.</summary>
        public string FailureSeverity { get; set; }
    }

    /// <summary>Per-chat metadata that cannot be inferred from the global journal.</summary>
    public sealed class ChatContextState
    {
        /// <summary>Complete history of normalized user text and attached chat paths.</summary>
        public string SourceKey { get; set; }

        /// <summary>Identifies prompt rights for the same exact bridge connection; a changed key revokes old rights.</summary>
        public string ConnectionKey { get; set; }

        /// <summary>Whether the current or an older exact connection received the system prompt.</summary>
        public bool SessionSent { get; set; }

        /// <summary>Journal position of this chat's successfully prepared context.</summary>
        public long JournalPosition { get; set; }

        /// <summary>Last stable document alias from this chat, never a full title or path.</summary>
        public string ActiveDocument { get; set; }

        /// <summary>Resets fingerprints after format or security changes without clearing loaded history.</summary>
        public int FormatVersion { get; set; }

        /// <summary>Model epoch of the prepared context.</summary>
        public string ModelEpoch { get; set; }

        /// <summary>Key of the last active model.</summary>
        public string LastActiveModelKey { get; set; }

        /// <summary>Total memory in GiB as last reported.</summary>
        public double? MemoryTotalGiB { get; set; }

        /// <summary>Total size of drive C in GiB as last reported.</summary>
        public double? DriveCTotalGiB { get; set; }

        /// <summary>Last journal timestamp in UTC.</summary>
        public DateTime? JournalTimestampUtc { get; set; }

        /// <summary>Last journal tool.</summary>
        public string JournalTool { get; set; }

        /// <summary>Start time of the last journal tool in UTC.</summary>
        public DateTime? JournalToolStartedUtc { get; set; }

        /// <summary>Last activity sequence number.</summary>
        public long ActivitySequence { get; set; }

        /// <summary>Time of the latest activity in UTC.</summary>
        public DateTime? LatestActivityUtc { get; set; }

        /// <summary>Independent random component for stable document aliases.</summary>
        public string Salt { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Stable technical aliases by full path.</summary>
        public Dictionary<string, string> Aliases { get; set; } = new Dictionary<string, string>();

        /// <summary>Positions by model.</summary>
        public Dictionary<string, int> ModelPositions { get; set; } = new Dictionary<string, int>();

        /// <summary>Positions by failure.</summary>
        public Dictionary<string, int> FailurePositions { get; set; } = new Dictionary<string, int>();

        /// <summary>Aliases by model.</summary>
        public Dictionary<string, string> ModelAliases { get; set; } = new Dictionary<string, string>();

        /// <summary>Hashes of context entries.</summary>
        public Dictionary<string, string> ContextHashes { get; set; } = new Dictionary<string, string>();

        /// <summary>Values of context entries.</summary>
        public Dictionary<string, string> ContextValues { get; set; } = new Dictionary<string, string>();

        /// <summary>Recent activities of this chat.</summary>
        public List<ChatActivityReference> RecentActivities { get; set; } = new List<ChatActivityReference>();
    }
}
