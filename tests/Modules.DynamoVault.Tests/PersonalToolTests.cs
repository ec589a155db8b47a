using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Dynamo.Applications;
using Dynamo.Graph.Workspaces;
using RevitServices.Persistence;
using Xunit;

namespace telretia.Modules.DynamoVault.Tests
{
    public class PersonalToolTests
    {
        private static PersonalTool Save(PersonalToolStore store, string name)
        {
            return store.Save(new PersonalTool
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                GraphHash = store.PutGraph(VaultHost.Graph(name).ToString())
            }, null);
        }

        /// <summary>
        /// A moved tool keeps its place when the catalog is read again; a move based on a stale
        /// order is refused; a package carries tools to another catalog as copies or not at all.
        /// </summary>
        [Fact]
        public void OrderSurvivesAReloadAndPackagesImportAsChosen()
        {
            VaultHost.OpenDocument("Catalog");
            var store = new PersonalToolStore();
            store.Remove(store.Read());
            PersonalTool first = Save(store, "First");
            PersonalTool second = Save(store, "Second");

            store.Move(second, -1, new[] { first.Id, second.Id });

            Assert.Equal(new[] { "Second", "First" }, new PersonalToolStore().Read().Select(tool => tool.Name));
            var stale = Assert.Throws<PersonalToolException>(() => store.Move(second, 1, new[] { first.Id, second.Id }));
            Assert.Equal("DynamoVault.Tools.Conflict", stale.Key);

            string path = Path.Combine(VaultHost.Root, PersonalToolPackage.SuggestFileName("Tools/Set"));
            PersonalToolPackage.Export(path, store.Read(), "alice");
            PersonalToolPackage package = PersonalToolPackage.Read(path);
            Assert.Equal("alice", package.ExportedBy);
            Assert.Equal(2, package.Tools.Count);

            int imported = package.Import(
                new Dictionary<string, PersonalToolImportChoice> { [first.Id] = PersonalToolImportChoice.Copy, [second.Id] = PersonalToolImportChoice.Skip },
                store.Read());

            Assert.Equal(1, imported);
            List<PersonalTool> tools = store.Read();
            Assert.Equal(new[] { "Second", "First", "First" }, tools.Select(tool => tool.Name));
            PersonalTool copy = tools[2];
            Assert.NotEqual(first.Id, copy.Id);
            Assert.Equal("alice", copy.ExportedBy);
            Assert.Equal(store.Graph(first), store.Graph(copy));
        }

        /// <summary>
        /// Saved values replace the graph's defaults only where they still fit the input; a value
        /// list that leaves an input out is refused before a run.
        /// </summary>
        [Fact]
        public void SavedInputValuesMergeOntoTheGraphAndIncompleteValuesAreRefused()
        {
            string graph = VaultHost.Graph("Inputs").ToString();
            List<DynamoInputDescriptor> defaults = PersonalToolGraph.Validate(graph);
            var saved = new List<DynamoInputDescriptor>
            {
                new DynamoInputDescriptor { NodeId = defaults[0].NodeId, Kind = DynamoInputKind.Number, Value = "12" }
            };

            List<DynamoInputDescriptor> merged = PersonalToolGraph.MergeGraph(graph, saved);
            saved[0].Value = "9";
            List<DynamoInputDescriptor> accepted = PersonalToolGraph.Merge(defaults, saved);

            Assert.Equal("3", merged[0].Value);
            Assert.Equal("9", accepted[0].Value);
            var refused = Assert.Throws<PersonalToolException>(() => PersonalToolGraph.RequireValidValues(graph, accepted.Take(1).ToList()));
            Assert.Equal("DynamoVault.Tools.UnsupportedInputs", refused.Key);
        }

        /// <summary>
        /// With Dynamo open, a tool's graph runs in a workspace of its own: the watch reports the
        /// value, and the open workspace and Dynamo's current document are left as they were.
        /// While Dynamo's scheduler holds work, the module counts Dynamo as busy.
        /// </summary>
        [Fact]
        public void ToolRunsInAnIsolatedWorkspaceBesideTheOpenDynamoSession()
        {
            VaultHost.OpenDocument("Tools");
            Assert.Equal(Result.Succeeded, new DynamoRevit().ExecuteCommand(new DynamoRevitCommandData
            {
                Application = VaultHost.UiApplication,
                JournalData = new Dictionary<string, string> { ["dynAutomation"] = "False", ["dynModelShutDown"] = "True" }
            }));
            WorkspaceModel open = DynamoRevit.RevitDynamoModel.CurrentWorkspace;
            UIDocument current = DocumentManager.Instance.CurrentUIDocument;
            string path = VaultHost.Write("tool.dyn", VaultHost.Graph("Tool").ToString());

            DynamoVaultExecutionReport report = new DynamoVaultExecutionService().RunPersonalTool(VaultHost.UiApplication, path);

            Assert.Equal(3.0.ToString(), report.WatchResults.Single(watch => watch.Title == "Result").Value);
            Assert.Same(open, DynamoRevit.RevitDynamoModel.CurrentWorkspace);
            Assert.Same(current, DocumentManager.Instance.CurrentUIDocument);

            Assert.False(DynamoVaultExecutionService.IsDynamoBusy);
            ((HomeWorkspaceModel)open).Run();
            Assert.True(DynamoVaultExecutionService.IsDynamoBusy);
            DynamoRevit.RevitDynamoModel.Scheduler.ProcessNextTask(false);
            Assert.False(DynamoVaultExecutionService.IsDynamoBusy);
        }

        /// <summary>
        /// The command a tool's ribbon button names is written from the embedded template: the
        /// class carries the tool's id, and without the runtime that wrote it, it fails with the
        /// text stored in it.
        /// </summary>
        [Fact]
        public void ToolCommandIsWrittenFromTheTemplateAndNeedsItsRuntime()
        {
            VaultHost.OpenDocument("Ribbon");
            string id = Guid.NewGuid().ToString("N");

            string path = PersonalToolCommands.Create(id);

            Assert.Equal(path, PersonalToolCommands.Create(id));
            // The copy names the runtime that wrote it, by full name and module version id.
            Assembly runtime = typeof(PersonalToolCommands).Assembly;
            string text = Encoding.Unicode.GetString(File.ReadAllBytes(path)) + Encoding.Unicode.GetString(File.ReadAllBytes(path).Skip(1).ToArray());
            Assert.Contains(runtime.FullName.PadRight(256), text);
            Assert.Contains(runtime.ManifestModule.ModuleVersionId.ToString("N"), text);
            AppDomain domain = AppDomain.CreateDomain("tool", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                var probe = (CommandProbe)domain.CreateInstanceAndUnwrap(typeof(CommandProbe).Assembly.FullName, typeof(CommandProbe).FullName);
                string[] outcome = probe.Run(path, PersonalToolCommands.ClassName(id));
                Assert.Equal(new[] { "True", Result.Failed.ToString(), Core.i18n.GetString("DynamoVault.Tools.RuntimeUnavailable") }, outcome);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public sealed class CommandProbe : MarshalByRefObject
        {
            public string[] Run(string path, string className)
            {
                Type type = Assembly.LoadFrom(path).GetType(className, true);
                var command = (IExternalCommand)Activator.CreateInstance(type);
                string message = null;
                Result result = command.Execute(new ExternalCommandData(null), ref message, null);
                return new[] { type.IsDefined(typeof(TransactionAttribute), false).ToString(), result.ToString(), message };
            }
        }

        /// <summary>
        /// At session start the module starts Dynamo without UI and without a graph, on manual runs;
        /// the document setup waits for the first run.
        /// </summary>
        [Fact]
        public void SessionStartPreheatsDynamo()
        {
            VaultHost.OpenDocument("Preheat");
            DynamoRevit.RevitDynamoModel?.ShutDown(false);
            DynamoRevit.RevitDynamoModel = null;
            AppDomain.CurrentDomain.SetData("telretia.DynamoVault.Preheat.Attempted", null);
            DocumentManager.Instance.CurrentUIDocument = null;

            new DynamoVaultModule().StartSession(VaultHost.UiApplication);

            Assert.NotNull(DynamoRevit.RevitDynamoModel);
            Assert.Equal(RevitDynamoModelState.StartedUIless, DynamoRevit.ModelState);
            Assert.Equal(Dynamo.Models.RunType.Manual, ((HomeWorkspaceModel)DynamoRevit.RevitDynamoModel.CurrentWorkspace).RunSettings.RunType);
            Assert.Empty(DynamoRevit.RevitDynamoModel.CurrentWorkspace.Nodes);
            Assert.Null(DocumentManager.Instance.CurrentUIDocument);

            DynamoVaultPreheat.PrepareForExecution(VaultHost.UiApplication);

            Assert.Same(VaultHost.UiApplication.ActiveUIDocument, DocumentManager.Instance.CurrentUIDocument);
        }
    }
}
