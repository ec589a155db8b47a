/*
 * Connection type identifiers shared as string constants within the element editor.
 */
namespace SOLRONIX.Features.ElementEditor.Models.Connections;

internal static class ConnectionTypeIds {

    internal const string Flanged = "Flanged";
    internal const string Clamped = "Clamped";
}
