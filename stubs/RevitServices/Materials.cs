// Stand-in for RevitServices.Materials of Dynamo for Revit (host program, not served by any
// registry): the ids of Dynamo's preview materials, looked up by name in the active document.
using System.Linq;
using Autodesk.Revit.DB;
using RevitServices.Persistence;

namespace RevitServices.Materials
{
    public class MaterialsManager
    {
        public static MaterialsManager Instance { get; } = new MaterialsManager();

        public ElementId DynamoMaterialId { get; private set; } = ElementId.InvalidElementId;
        public ElementId DynamoErrorMaterialId { get; private set; } = ElementId.InvalidElementId;
        public ElementId DynamoGStyleId { get; private set; } = ElementId.InvalidElementId;

        public void InitializeForActiveDocumentOnIdle()
        {
            Document document = DocumentManager.Instance.CurrentDBDocument;
            DynamoMaterialId = Find(document, "Dynamo");
            DynamoErrorMaterialId = Find(document, "Dynamo Error");
            DynamoGStyleId = Find(document, "Dynamo Geometry");
        }

        private static ElementId Find(Document document, string name)
        {
            if (document == null) return ElementId.InvalidElementId;
            return new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements()
                .FirstOrDefault(element => element.Name == name)?.Id ?? ElementId.InvalidElementId;
        }
    }
}
