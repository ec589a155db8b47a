// Stand-in for Autodesk RevitAPI (host program, not served by any registry): sheets as plain
// elements, and the exception Revit raises for an internal failure.
namespace Autodesk.Revit.DB
{
    public partial class ViewSheet : View
    {
        public string SheetNumber { get; set; } = string.Empty;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class InternalException : ApplicationException
    {
        public InternalException() { }
        public InternalException(string message) : base(message) { }
    }
}
