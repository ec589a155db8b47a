/*
 * Holds the stored and total counts of one collection run.
 */
namespace telretia.Modules.DocumentEditHistory
{
    internal sealed class DocumentEditHistoryCollectionBuild
    {
        public int Stored { get; set; }

        public int Total { get; set; }
    }
}
