namespace SOLRONIX.Features.ElementEditor.Models.Connections;

/// <summary>
/// Canonical (stored) identifiers of the connection types. Only the
/// localized display labels live in the resources.
/// </summary>
internal static class ConnectionTypeIds
{
    /// <summary>
    /// The canonical identifier of flanged connections.
    /// </summary>
    internal const string Flanged = "Flanged";

    /// <summary>
    /// The canonical identifier of clamped (screwed) connections.
    /// </summary>
    internal const string Clamped = "Clamped";
}
