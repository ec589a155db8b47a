// Stand-in for Autodesk RevitAPI (host program, not served by any registry): the element classes the
// assembly modules use (assemblies, sheets, viewports, schedules, tags, dimensions, families,
// materials, imports, shared parameters). Members live in the topic files beside this one.
namespace Autodesk.Revit.DB
{
    public partial class AssemblyInstance : Element { }
    public partial class AssemblyType : ElementType { }
    public partial class ViewSheet : View { }
    public partial class ViewSchedule : View { }
    public partial class Viewport : Element { }
    public partial class ScheduleSheetInstance : Element { }
    public partial class IndependentTag : Element { }
    public partial class Dimension : Element { }
    public partial class DimensionType : ElementType { }
    public partial class FamilyInstance { }
    public partial class FamilySymbol : ElementType { }
    public partial class Material : Element { }
    public partial class ImportInstance : Element { }
    public partial class SharedParameterElement : ParameterElement { }
    public partial class Revision : Element { }
}

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject : System.IDisposable { public virtual void Dispose() { } }
    public partial class Solid : GeometryObject { }
    public partial class Mesh : GeometryObject { }
    public abstract partial class Curve : GeometryObject { }
    public partial class Arc : Curve { }
    public partial class ScheduleDefinition : System.IDisposable { public void Dispose() { } }
    public partial class SchedulableField : System.IDisposable { public void Dispose() { } }
    public partial class ReferenceIntersector : System.IDisposable { public void Dispose() { } }
    public partial class FamilySizeTableManager : System.IDisposable { public void Dispose() { } }
}
