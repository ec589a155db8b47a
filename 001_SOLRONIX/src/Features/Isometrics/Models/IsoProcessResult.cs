/*
 * Holds the exit code and captured output and error text of one process run.
 */
namespace SOLRONIX.Features.Isometrics.Models
{
    internal sealed class IsoProcessResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
    }
}
