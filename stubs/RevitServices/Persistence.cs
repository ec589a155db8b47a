// Stand-in for RevitServices.Persistence of Dynamo for Revit (host program, not served by any
// registry): the application and document Dynamo works on, and the closing flag of its workspace.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitServices.Persistence
{
    public class DocumentManager
    {
        public static DocumentManager Instance { get; } = new DocumentManager();

        public UIApplication CurrentUIApplication { get; set; }
        public UIDocument CurrentUIDocument { get; set; }
        public Document CurrentDBDocument => CurrentUIDocument?.Document;
    }

    public static class DisposeLogic
    {
        public static bool IsClosingHomeworkspace { get; set; }
    }
}

namespace RevitServices.Elements
{
    /// <summary>Dynamo's listener for element changes; nothing is kept here.</summary>
    public class RevitServicesUpdater
    {
    }
}
