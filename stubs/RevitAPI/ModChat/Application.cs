// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the application's
// journal file name, which the chat reads its timeline from.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string RecordingJournalFilename { get; set; } = string.Empty;
    }
}
