// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): opening a model by
// path with options, and posting Revit commands. Posted commands are kept in order for a caller.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }
        public string Name { get; }
        public bool CanHaveBinding => true;
        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command.ToString());
    }

    public enum PostableCommand { OpenRevitFile, NewProject, NewFamily, Close }

    public partial class UIApplication
    {
        public List<string> PostedCommands { get; } = new List<string>();
        public OpenOptions LastOpenOptions { get; private set; }

        public void PostCommand(RevitCommandId commandId)
        {
            if (commandId == null) throw new Exceptions.ArgumentNullException("commandId");
            PostedCommands.Add(commandId.Name);
        }

        public bool CanPostCommand(RevitCommandId commandId) => commandId != null;

        public UIDocument OpenAndActivateDocument(ModelPath modelPath, OpenOptions openOptions, bool detachAndPrompt)
        {
            LastOpenOptions = openOptions;
            var path = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            var document = OpenAndActivateDocument(path).Document;
            var stored = StoredModel.Find(path);
            if (stored != null)
            {
                document.IsWorkshared = stored.IsWorkshared && openOptions?.DetachFromCentralOption != DetachFromCentralOption.DetachAndDiscardWorksets;
                document.IsDetached = openOptions != null && openOptions.DetachFromCentralOption != DetachFromCentralOption.DoNotDetach;
                document.CentralModelPath = stored.CentralPath;
            }
            if (modelPath.CloudPath)
            {
                document.IsModelInCloud = true;
                document.CloudModelPath = modelPath;
            }
            return ActiveUIDocument;
        }
    }
}
