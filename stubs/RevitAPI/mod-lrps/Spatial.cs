// Stand-in for Autodesk RevitAPI (host program, not served by any registry): rooms/spaces as
// spatial elements and the spatial geometry calculator, which gives the solid the element's stored
// geometry holds (nothing is computed from boundaries).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element { }

    public partial class SpatialElementGeometryCalculator
    {
        public SpatialElementGeometryCalculator(Document document) { Document = document; }
        public Document Document { get; }

        public SpatialElementGeometryResults CalculateSpatialElementGeometry(SpatialElement spatialElement)
        {
            var solid = spatialElement?.Geometry?.OfType<Solid>().FirstOrDefault();
            if (solid == null) throw new Exceptions.InvalidOperationException("The spatial element has no closed boundary.");
            return new SpatialElementGeometryResults(solid);
        }
    }

    public partial class SpatialElementGeometryResults
    {
        private readonly Solid _solid;
        internal SpatialElementGeometryResults(Solid solid) { _solid = solid; }
        public Solid GetGeometry() => _solid;
    }
}
