/*
 * Gives the calling source file for the file argument of Logger.Write.
 */
using System.Runtime.CompilerServices;

namespace SOLRONIX.Infrastructure.Logging
{
    internal static class SourceFilePath
    {
        internal static string SourcePath([CallerFilePath] string path = "") => path;
    }
}
