// Stand-in for Autodesk RevitAPI (host program, not served by any registry): failures. A caller
// adds failure messages to a FailuresAccessor (what Revit does while committing a transaction)
// and the accessor resolves or deletes them as asked; definitions live in one in-memory registry
// that FailureDefinition.CreateFailureDefinition fills; documents keep their current warnings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureResolutionType
    {
        Invalid = -1, Default = 0, CreateElements, DeleteElements, SkipElements, MoveElements, FixElements,
        DetachElements, QuitEditMode, UnlockConstraints, SetValue, SaveDocument, ShowElements, Others
    }

    public partial class FailureDefinitionId
    {
        public bool IsValidObject => true;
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

        /// <summary>
        /// The resolution class argument is ignored in this stub, so any type or null is accepted;
        /// Revit checks that it is a failure resolution class and throws otherwise.
        /// </summary>
        public FailureDefinition AddResolutionType(FailureResolutionType type, string caption, Type resolutionClass)
        {
            _resolutions.Add((type, caption));
            if (DefaultResolution == FailureResolutionType.Invalid) DefaultResolution = type;
            return this;
        }

    }

    public partial class FailureDefinitionRegistry
    {
        internal static FailureDefinitionRegistry Instance { get; } = new FailureDefinitionRegistry();
        private readonly Dictionary<Guid, FailureDefinition> _definitions = new Dictionary<Guid, FailureDefinition>();
        /// <summary>
        /// In this stub, a second definition with an id already in use silently replaces the first,
        /// where Revit throws.
        /// </summary>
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
        public FailureDefinitionId GetFailureDefinitionId() => Id;
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public FailureMessage SetFailingElement(ElementId id) { FailingElementIds = new List<ElementId> { id }; return this; }
    }

    public partial class Document
    {
        private readonly List<FailureMessage> _warnings = new List<FailureMessage>();
        public IList<FailureMessage> GetWarnings() => _warnings.ToList();
    }

    public partial class FailureMessageAccessor
    {
        private readonly List<FailureResolutionType> _attempted = new List<FailureResolutionType>();
        private FailureResolutionType? _current;
        private FailureDefinitionAccessor Definition => FailureDefinitionRegistry.Instance.FindFailureDefinition(Message.Id);
        public bool IsValidObject => true;
        public bool HasResolutions() => Definition?.HasResolutions() ?? false;
        public int GetNumberOfResolutions() => Definition?.GetApplicableResolutionTypes().Count ?? 0;
        public bool HasResolutionOfType(FailureResolutionType type) => Definition?.GetApplicableResolutionTypes().Contains(type) ?? false;
        /// <summary>The definition's default until a resolution type is set.</summary>
        public FailureResolutionType GetCurrentResolutionType() => _current ?? Definition?.GetDefaultResolutionType() ?? FailureResolutionType.Invalid;
        public void SetCurrentResolutionType(FailureResolutionType type)
        {
            if (!HasResolutionOfType(type)) throw new Exceptions.ArgumentException("The failure has no resolution of this type.");
            _current = type;
        }
        public string GetDefaultResolutionCaption() { using (var d = Definition) return d?.GetResolutionCaption(d.GetDefaultResolutionType()) ?? string.Empty; }
        internal IList<FailureResolutionType> Attempted => _attempted;
        internal void Attempt(FailureResolutionType type) => _attempted.Add(type);
        public bool ShouldMergeWithMessage(FailureMessageAccessor other) => other != null && other.GetFailureDefinitionId().Equals(GetFailureDefinitionId());
    }

    public partial class FailuresAccessor
    {
        private FailureHandlingOptions _options = new FailureHandlingOptions();

        /// <summary>Stand-in only: the transaction whose failures are processed, and whether it commits.</summary>
        public string TransactionName { get; set; } = string.Empty;
        public bool Committing { get; set; } = true;
        /// <summary>Stand-in only: resolution types this accessor refuses.</summary>
        public HashSet<FailureResolutionType> ForbiddenResolutions { get; } = new HashSet<FailureResolutionType>();

        public bool IsValidObject => true;
        public string GetTransactionName() => TransactionName;
        public FailureSeverity GetSeverity() => _messages.Select(m => m.GetSeverity()).DefaultIfEmpty(FailureSeverity.None).Max();
        public bool IsActive() => true;
        public bool IsPending() => false;
        public bool IsTransactionBeingCommitted() => Committing;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { _options = options; }
        public bool IsFailureResolutionPermitted(FailureMessageAccessor failure, FailureResolutionType type) =>
            failure.HasResolutionOfType(type) && !ForbiddenResolutions.Contains(type);
        public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor failure) => failure.Attempted.ToList();
        /// <summary>
        /// This stub neither checks that the current resolution is permitted nor applies it; it
        /// only records the attempt and drops the message, while Revit runs the resolution and
        /// throws when it is not permitted.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            failure.Attempt(failure.GetCurrentResolutionType());
            _messages.Remove(failure);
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
