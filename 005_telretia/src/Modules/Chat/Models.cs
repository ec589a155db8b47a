/*
 * Defines the objects ChatStorage serializes: connection settings and chat histories with their
 * messages. Properties marked JsonIgnore, including StoredFingerprint, the display helpers and
 * each message's prepared bridge data, never reach the JSON, so they stay out of the saved content
 * and its fingerprint and are empty after a reload. IsSimulation is true when either the URL or
 * the bearer is blank or whitespace, so a URL with an empty bearer still counts as no bridge. A
 * new ChatSession gets a fresh GUID in D form, the creation time, no messages and an empty
 * context.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace telretia.Modules.Chat
{
    /// <summary>Local bridge connection credentials.</summary>
    internal sealed class ChatCredentials
    {
        /// <summary>Bridge endpoint URL.</summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>Bearer secret for the local bridge.</summary>
        public string Bearer { get; set; } = string.Empty;

        /// <summary>Preferred greeting name for the local user.</summary>
        public string PreferredName { get; set; } = string.Empty;

        /// <summary>Content fingerprint from the last successful disk operation.</summary>
        [JsonIgnore]
        internal string StoredFingerprint { get; set; }

        /// <summary>Indicates that no usable bridge connection is configured.</summary>
        [JsonIgnore]
        public bool IsSimulation => string.IsNullOrWhiteSpace(Url) || string.IsNullOrWhiteSpace(Bearer);
    }

    /// <summary>Persistent local chat history.</summary>
    public sealed class ChatSession
    {
        /// <summary>Persisted chat identifier.</summary>
        public string SessionId { get; set; } = Guid.NewGuid().ToString("D");

        /// <summary>Optional display title.</summary>
        public string Title { get; set; }

        /// <summary>Conversation's last update.</summary>
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>Persisted user and assistant messages.</summary>
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

        /// <summary>Model Bridge state that maps exactly to this chat.</summary>
        public ChatContextState Context { get; set; } = new ChatContextState();

        /// <summary>Content fingerprint from the last successful disk operation.</summary>
        [JsonIgnore]
        internal string StoredFingerprint { get; set; }

        /// <summary>Title displayed in the sidebar.</summary>
        [JsonIgnore]
        public string DisplayTitle
        {
            get
            {
                // A blank or whitespace title falls back to the localized Chat_New text, which is
                // looked up again on every read.
                if (!string.IsNullOrWhiteSpace(Title)) return Title;
                return telretia.Core.i18n.GetString("Chat_New");
            }
        }

        /// <summary>Chat's last update in short local time.</summary>
        [JsonIgnore]
        public string DisplayDate => UpdatedUtc.ToLocalTime().ToString("g");
    }

    /// <summary>Single local chat message.</summary>
    public sealed class ChatMessage
    {
        /// <summary>Message sender: user or assistant.</summary>
        public string Role { get; set; }

        /// <summary>Visible message content and full editing content.</summary>
        public string Content { get; set; }

        /// <summary>Indicates that the response is still pending.</summary>
        public bool IsPending { get; set; }

        /// <summary>Bridge content associated with this exact turn.</summary>
        [JsonIgnore]
        internal string PreparedContent { get; set; }

        /// <summary>State after this exact user turn's successful preparation.</summary>
        [JsonIgnore]
        internal ChatContextState PreparedContext { get; set; }
    }
}
