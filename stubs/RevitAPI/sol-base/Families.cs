// Stand-in for Autodesk RevitAPI (host program, not served by any registry): a family type names
// its family, as in Revit.
namespace Autodesk.Revit.DB
{
    public partial class FamilySymbol
    {
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
    }
}
