/*
 * Keeps the last successfully written PCF path for the rest of the session; it is null until the
 * first write succeeds.
 */
namespace SOLRONIX.Export.Pcf.Output
{
    /// <summary>
    /// The last export destination, used as the save dialog's start directory.
    /// </summary>
    internal static class PcfExportDialogState
    {
        internal static string LastSelectedPath { get; set; }
    }
}
