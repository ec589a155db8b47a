// Stand-in for Autodesk RevitAPI (host program, not served by any registry): failures. A caller
// posts failure messages on a FailuresAccessor (what Revit does while committing a transaction)
// and the accessor resolves or deletes them as asked; definitions live in one in-memory registry
// that FailureDefinition.CreateFailureDefinition fills; documents keep their current warnings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureResolutionType
    {
        Invalid = -1, Default = 0, CreateElements, DeleteElements, SkipElements, MoveElements, FixElements,
        DetachElements, QuitEditMode, UnlockConstraints, SetValue, SaveDocument, ShowElements, Others
    }

    public partial class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool IsValidObject => true;
        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static partial class BuiltInFailures
    {
        public static partial class OverlapFailures
        {
            public static FailureDefinitionId DuplicateInstances { get; } = new FailureDefinitionId(new Guid("8695a52f-2a88-4ca2-bedc-3676d5857af6"));
        }
    }

    public partial class FailureDefinition
    {
        private readonly List<(FailureResolutionType Type, string Caption)> _resolutions = new List<(FailureResolutionType, string)>();
        private FailureDefinition(FailureDefinitionId id, FailureSeverity severity, string message) { Id = id; Severity = severity; Description = message; }
        internal FailureDefinitionId Id { get; }
        internal FailureSeverity Severity { get; }
        internal string Description { get; }
        internal FailureResolutionType DefaultResolution { get; private set; } = FailureResolutionType.Invalid;
        internal IList<(FailureResolutionType Type, string Caption)> Resolutions => _resolutions;

        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            var definition = new FailureDefinition(id, severity, messageString);
            FailureDefinitionRegistry.Instance.Add(definition);
            return definition;
        }

        public FailureDefinition AddResolutionType(FailureResolutionType type, string caption, Type resolutionClass)
        {
            _resolutions.Add((type, caption));
            if (DefaultResolution == FailureResolutionType.Invalid) DefaultResolution = type;
            return this;
        }

        public void SetDefaultResolutionType(FailureResolutionType type) { DefaultResolution = type; }
    }

    public partial class FailureDefinitionRegistry
    {
        internal static FailureDefinitionRegistry Instance { get; } = new FailureDefinitionRegistry();
        private readonly Dictionary<Guid, FailureDefinition> _definitions = new Dictionary<Guid, FailureDefinition>();
        internal void Add(FailureDefinition definition) { lock (_definitions) _definitions[definition.Id.Guid] = definition; }

        public FailureDefinitionAccessor FindFailureDefinition(FailureDefinitionId id)
        {
            lock (_definitions) return id != null && _definitions.TryGetValue(id.Guid, out var definition) ? new FailureDefinitionAccessor(definition) : null;
        }

        public IList<FailureDefinitionAccessor> ListAllFailureDefinitions()
        {
            lock (_definitions) return _definitions.Values.Select(d => new FailureDefinitionAccessor(d)).ToList();
        }
    }

    public partial class FailureDefinitionAccessor : IDisposable
    {
        private readonly FailureDefinition _definition;
        internal FailureDefinitionAccessor(FailureDefinition definition) { _definition = definition; }
        public FailureDefinitionId GetId() => _definition.Id;
        public FailureSeverity GetSeverity() => _definition.Severity;
        public string GetDescriptionText() => _definition.Description;
        public bool HasResolutions() => _definition.Resolutions.Count > 0;
        public IList<FailureResolutionType> GetApplicableResolutionTypes() => _definition.Resolutions.Select(r => r.Type).ToList();
        public FailureResolutionType GetDefaultResolutionType() => _definition.DefaultResolution;
        public string GetResolutionCaption(FailureResolutionType type) => _definition.Resolutions.FirstOrDefault(r => r.Type == type).Caption;
        public void Dispose() { }
    }

    /// <summary>A failure as posted; also a document's stored warning.</summary>
    public partial class FailureMessage
    {
        private List<ElementId> _failing = new List<ElementId>();
        public FailureMessage(FailureDefinitionId id) { Id = id; }
        private FailureDefinitionId Id { get; }
        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public FailureSeverity GetSeverity() => FailureDefinitionRegistry.Instance.FindFailureDefinition(Id)?.GetSeverity() ?? FailureSeverity.Warning;
        public string GetDescriptionText() => FailureDefinitionRegistry.Instance.FindFailureDefinition(Id)?.GetDescriptionText() ?? string.Empty;
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
        public FailureMessage SetFailingElements(ICollection<ElementId> ids) { _failing = ids.ToList(); return this; }
        public FailureMessage SetFailingElement(ElementId id) { _failing = new List<ElementId> { id }; return this; }
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();
        /// <summary>Stand-in only: a warning that stays in the document (what a committed warning does).</summary>
        public void AddWarning(FailureMessage warning) { _warnings.Add(warning); }
    }

    public partial class FailureMessageAccessor
    {
        private readonly FailureMessage _message;
        private readonly List<FailureResolutionType> _attempted = new List<FailureResolutionType>();
        internal FailureMessageAccessor(FailureMessage message)
        {
            _message = message;
            using (var definition = FailureDefinitionRegistry.Instance.FindFailureDefinition(message.GetFailureDefinitionId()))
                CurrentResolutionType = definition?.GetDefaultResolutionType() ?? FailureResolutionType.Invalid;
        }
        private FailureDefinitionAccessor Definition => FailureDefinitionRegistry.Instance.FindFailureDefinition(_message.GetFailureDefinitionId());
        internal FailureResolutionType CurrentResolutionType { get; private set; }
        internal bool Resolved { get; set; }
        public bool IsValidObject => true;
        public FailureDefinitionId GetFailureDefinitionId() => _message.GetFailureDefinitionId();
        public FailureSeverity GetSeverity() => _message.GetSeverity();
        public string GetDescriptionText() => _message.GetDescriptionText();
        public ICollection<ElementId> GetFailingElementIds() => _message.GetFailingElements();
        public bool HasResolutions() => Definition?.HasResolutions() ?? false;
        public int GetNumberOfResolutions() => Definition?.GetApplicableResolutionTypes().Count ?? 0;
        public bool HasResolutionOfType(FailureResolutionType type) => Definition?.GetApplicableResolutionTypes().Contains(type) ?? false;
        public FailureResolutionType GetCurrentResolutionType() => CurrentResolutionType;
        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type)) throw new Exceptions.ArgumentException("The failure has no resolution of this type.");
            CurrentResolutionType = type;
        }
        public string GetDefaultResolutionCaption() { using (var d = Definition) return d?.GetResolutionCaption(d.GetDefaultResolutionType()) ?? string.Empty; }
        internal IList<FailureResolutionType> Attempted => _attempted;
        internal void Attempt(FailureResolutionType type) => _attempted.Add(type);
        public bool ShouldMergeWithMessage(FailureMessageAccessor other) => other != null && other.GetFailureDefinitionId().Equals(GetFailureDefinitionId());
    }

    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _messages = new List<FailureMessageAccessor>();
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        /// <summary>Stand-in only: the transaction whose failures are processed, and whether it commits.</summary>
        public string TransactionName { get; set; } = string.Empty;
        public bool Committing { get; set; } = true;
        /// <summary>Stand-in only: resolution types this accessor refuses.</summary>
        public HashSet<FailureResolutionType> ForbiddenResolutions { get; } = new HashSet<FailureResolutionType>();

        /// <summary>Stand-in only: posts a failure, as Revit does while the transaction is committed.</summary>
        public FailureMessageAccessor Post(FailureMessage message) { var m = new FailureMessageAccessor(message); _messages.Add(m); return m; }

        public bool IsValidObject => true;
        public IList<FailureMessageAccessor> GetFailureMessages() => _messages.Where(m => !m.Resolved).ToList();
        public IList<FailureMessageAccessor> GetFailureMessages(FailureSeverity severity) => GetFailureMessages().Where(m => m.GetSeverity() == severity).ToList();
        public string GetTransactionName() => TransactionName;
        public FailureSeverity GetSeverity() => _messages.Where(m => !m.Resolved).Select(m => m.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();
        public bool IsActive() => true;
        public bool IsPending() => false;
        public bool IsTransactionBeingCommitted() => Committing;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _options = options; }
        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure, FailureResolutionType type) =>
            failure.HasResolutionOfType(type) && !ForbiddenResolutions.Contains(type);
        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning) throw new Exceptions.ArgumentException("The failure is not a warning.");
            failure.Resolved = true;
        }
        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure) => failure.Attempted.ToList();
        public void DeleteAllWarnings() { foreach (var m in _messages.Where(m => m.GetSeverity() == FailureSeverity.Warning)) m.Resolved = true; }
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            failure.Attempt(failure.GetCurrentResolutionType());
            failure.Resolved = true;
        }
    }

    public partial class FailureHandlingOptions : IDisposable
    {
        public bool GetClearAfterRollback() => ClearAfterRollback;
        public bool GetDelayedMiniWarnings() => DelayedMiniWarnings;
        public bool GetForcedModalHandling() => true;
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public static Autodesk.Revit.DB.FailureDefinitionRegistry GetFailureDefinitionRegistry() => Autodesk.Revit.DB.FailureDefinitionRegistry.Instance;
    }
}
