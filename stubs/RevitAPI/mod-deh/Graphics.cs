// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the regeneration
// failure a graphic override can raise (colours, overrides and fill patterns are in sol-base).
namespace Autodesk.Revit.Exceptions
{
    public partial class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException() { }
        public RegenerationFailedException(string message) : base(message) { }
    }
}
