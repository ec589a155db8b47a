/*
 * Tallies a write over several elements. Success needs no abort and no failures, and skipped
 * elements do not count against it.
 */
namespace SOLRONIX.Revit.Parameters
{
    public class ElementWriteResult
    {
        public int Total { get; set; }
        public int Written { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public bool Aborted { get; set; }
        public string? MessageKey { get; set; }
        public bool Success => !Aborted && Failed == 0;
    }
}
