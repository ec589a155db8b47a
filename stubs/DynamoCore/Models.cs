// Stand-in for DynamoCore's Dynamo.Models (host program, not served by any registry): the model
// owning one workspace, its engine controller and scheduler; it opens .dyn files and runs them.
using System;
using System.IO;
using Dynamo.Core;
using Dynamo.Engine;
using Dynamo.Graph.Nodes.NodeLoaders;
using Dynamo.Graph.Workspaces;
using Dynamo.Scheduler;

namespace Dynamo.Models
{
    public enum RunType { Manual, Automatic, Periodic }

    public class RunSettings
    {
        public RunType RunType { get; set; } = RunType.Automatic;
        public bool RunEnabled { get; set; } = true;
    }

    public class EvaluationCompletedEventArgs : EventArgs
    {
        public EvaluationCompletedEventArgs(bool evaluationSucceeded, Exception errorMsg = null)
        {
            EvaluationSucceeded = evaluationSucceeded;
            Error = errorMsg;
        }

        public bool EvaluationSucceeded { get; }
        public Exception Error { get; }
    }

    public class DynamoModel
    {
        private string geometryFactoryPath;

        protected DynamoModel(string geometryFactoryPath, TaskProcessMode processMode)
        {
            this.geometryFactoryPath = geometryFactoryPath;
            LibraryServices = new LibraryServices();
            NodeFactory = new NodeFactory();
            CustomNodeManager = new CustomNodeManager();
            Scheduler = new DynamoScheduler(new CallerSchedulerThread(), processMode);
            EngineController = new EngineController(LibraryServices, geometryFactoryPath, false);
            CurrentWorkspace = new HomeWorkspaceModel(EngineController, Scheduler);
        }

        public LibraryServices LibraryServices { get; }
        public NodeFactory NodeFactory { get; }
        public CustomNodeManager CustomNodeManager { get; }
        public DynamoScheduler Scheduler { get; }
        public EngineController EngineController { get; private set; }
        public WorkspaceModel CurrentWorkspace { get; set; }

        public void OpenFileFromPath(string filePath, bool forceManualExecutionMode = false)
        {
            // Only JSON graph files are read in this stub: Dynamo itself also opens older XML .dyn
            // files, which make JObject.Parse throw here.
            WorkspaceModel workspace = WorkspaceModel.FromJson(
                File.ReadAllText(filePath), LibraryServices, EngineController, Scheduler, NodeFactory, false, false, CustomNodeManager);
            workspace.FileName = filePath;
            if (forceManualExecutionMode && workspace is HomeWorkspaceModel home)
                home.RunSettings.RunType = RunType.Manual;
            CurrentWorkspace?.Dispose();
            CurrentWorkspace = workspace;
        }

        /// <summary>Runs the current home workspace whatever its run type.</summary>
        public void ForceRun()
        {
            (CurrentWorkspace as HomeWorkspaceModel)?.Run();
        }

        public void ShutDown(bool shutdownHost)
        {
            CurrentWorkspace?.Dispose();
            EngineController?.Dispose();
            Scheduler.Shutdown();
        }
    }
}
