/*
 * Log levels numbered from 1 for Error up to 4 for Debug, so a larger value means more output is
 * written; the logger skips entries whose value is above its configured level. Transaction and
 * Information sit below Error, so they are always written.
 */
namespace telretia.Core
{
    internal enum LogLevel
    {
        /// <summary>Record of a model change made through a transaction.</summary>
        Transaction = 0,

        /// <summary>Expected outcome reported to the user, written like information.</summary>
        Information = -1,

        Error = 1,
        Warning = 2,
        Info = 3,
        Debug = 4
    }
}
