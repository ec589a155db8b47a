// Stand-in for DynamoRevitDS.dll, the Dynamo for Revit integration (host program, not served by any
// registry): the command that starts Dynamo's model for the active Revit application without UI, as
// the journal data ask, and keeps it for later runs.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.UI;
using Dynamo.Applications.Models;
using Dynamo.Scheduler;

namespace Dynamo.Applications
{
    public enum RevitDynamoModelState { NotStarted, StartedUIless, StartedUI }

    public class DynamoRevitCommandData
    {
        public UIApplication Application { get; set; }
        public IDictionary<string, string> JournalData { get; set; } = new Dictionary<string, string>();
    }

    public class DynamoRevitApp
    {
        /// <summary>The Dynamo for Revit folder: where DynamoCore is installed.</summary>
        public static string DynamoCorePath { get; set; } =
            Path.GetDirectoryName(typeof(Dynamo.Models.DynamoModel).Assembly.Location);
    }

    public class DynamoRevit
    {
        private static DynamoRevitCommandData extCommandData;
        private static bool coreInitialized;

        public static RevitDynamoModel RevitDynamoModel { get; set; }
        public static RevitDynamoModelState ModelState { get; private set; }

        /// <summary>
        /// Shuts the kept model down when dynModelShutDown asks for it, starts a model when none is
        /// kept, then opens and runs dynPath when the journal names one.
        /// </summary>
        public Result ExecuteCommand(DynamoRevitCommandData commandData)
        {
            if (commandData?.Application == null) return Result.Failed;
            extCommandData = commandData;
            if (RevitDynamoModel != null && IsSet(commandData, "dynModelShutDown"))
            {
                RevitDynamoModel.ShutDown(false);
                RevitDynamoModel = null;
                ModelState = RevitDynamoModelState.NotStarted;
            }
            if (RevitDynamoModel == null)
            {
                InitializeCore(commandData);
                UpdateSystemPathForProcess();
                RevitDynamoModel = InitializeCoreModel(commandData);
                RevitDynamoModel.InitializeDocumentManager();
                RevitDynamoModel.HandlePostInitialization();
                ModelState = IsSet(commandData, "dynShowUI") ? RevitDynamoModelState.StartedUI : RevitDynamoModelState.StartedUIless;
            }
            if (commandData.JournalData != null && commandData.JournalData.TryGetValue("dynPath", out string path) && !string.IsNullOrEmpty(path))
            {
                RevitDynamoModel.OpenFileFromPath(path, IsSet(commandData, "dynForceManualRun"));
                if (IsSet(commandData, "dynPathExecute")) RevitDynamoModel.ForceRun();
            }
            return Result.Succeeded;
        }

        private static bool IsSet(DynamoRevitCommandData commandData, string key)
        {
            return commandData.JournalData != null && commandData.JournalData.TryGetValue(key, out string value)
                && bool.TryParse(value, out bool set) && set;
        }

        private static void InitializeCore(DynamoRevitCommandData commandData)
        {
            if (commandData?.Application == null) throw new ArgumentNullException(nameof(commandData));
            coreInitialized = true;
        }

        /// <summary>Puts the Dynamo folder on the process PATH once.</summary>
        private static void UpdateSystemPathForProcess()
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            if (Array.IndexOf(path.Split(Path.PathSeparator), DynamoRevitApp.DynamoCorePath) < 0)
                Environment.SetEnvironmentVariable("PATH", DynamoRevitApp.DynamoCorePath + Path.PathSeparator + path);
        }

        /// <summary>
        /// Automation runs evaluate synchronously; otherwise tasks wait for the scheduler to be
        /// processed. dynForceManualRun keeps the home workspace on manual runs.
        /// </summary>
        private static RevitDynamoModel InitializeCoreModel(DynamoRevitCommandData commandData)
        {
            if (!coreInitialized) throw new InvalidOperationException("Dynamo core is not initialized.");
            var model = new RevitDynamoModel(
                Path.Combine(DynamoRevitApp.DynamoCorePath, "libg_229_0_0", "LibG.ProtoInterface.dll"),
                IsSet(commandData, "dynAutomation") ? TaskProcessMode.Synchronous : TaskProcessMode.Asynchronous,
                commandData);
            if (IsSet(commandData, "dynForceManualRun") && model.CurrentWorkspace is Dynamo.Graph.Workspaces.HomeWorkspaceModel home)
                home.RunSettings.RunType = Dynamo.Models.RunType.Manual;
            return model;
        }
    }
}

namespace Dynamo.Applications.Models
{
    public class RevitDynamoModel : Dynamo.Models.DynamoModel
    {
        private readonly DynamoRevitCommandData _commandData;

        internal RevitDynamoModel(string geometryFactoryPath, TaskProcessMode processMode, DynamoRevitCommandData commandData)
            : base(geometryFactoryPath, processMode)
        {
            _commandData = commandData;
        }

        /// <summary>Points Dynamo's document manager at the application and its active document.</summary>
        internal void InitializeDocumentManager()
        {
            RevitServices.Persistence.DocumentManager.Instance.CurrentUIApplication = _commandData.Application;
            RevitServices.Persistence.DocumentManager.Instance.CurrentUIDocument = _commandData.Application.ActiveUIDocument;
        }

        internal void HandlePostInitialization()
        {
            RevitServices.Materials.MaterialsManager.Instance.InitializeForActiveDocumentOnIdle();
        }
    }
}
