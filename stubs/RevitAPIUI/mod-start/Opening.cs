// Stand-in for Autodesk RevitAPIUI (host program, not served by any registry): opening a model by
// path with options.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public OpenOptions LastOpenOptions { get; private set; }

        /// <summary>
        /// detachAndPrompt is ignored in this stub; in Revit it decides whether the user is
        /// prompted when detaching from central.
        /// </summary>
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
                document.SetCloudModelPath(modelPath);
            return ActiveUIDocument;
        }
    }
}
