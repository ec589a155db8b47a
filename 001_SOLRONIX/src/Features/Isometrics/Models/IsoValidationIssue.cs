/*
 * Ties one validation message and its severity to a model element id; DisplayText gives a bullet
 * line such as "• 12345: message".
 */
namespace SOLRONIX.Features.Isometrics.Models
{
    public sealed class IsoValidationIssue
    {
        public IsoValidationIssue(long elementId, IsoValidationSeverity severity, string message)
        {
            ElementId = elementId;
            Severity = severity;
            // A null message becomes empty, so DisplayText never shows a null.
            Message = message ?? string.Empty;
        }

        public long ElementId { get; }

        public IsoValidationSeverity Severity { get; }

        public string Message { get; }

        public string DisplayText => $"• {ElementId}: {Message}";
    }
}
