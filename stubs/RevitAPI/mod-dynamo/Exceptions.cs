// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the exception Revit
// raises for an internal failure.
namespace Autodesk.Revit.Exceptions
{
    public partial class InternalException : ApplicationException
    {
        public InternalException() { }
        public InternalException(string message) : base(message) { }
    }
}
