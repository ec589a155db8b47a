using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using telretia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telretia.Modules.DynamoVault.Tests
{
    /// <summary>
    /// One Revit session for all tests: the add-in folders under a temporary data folder, settings
    /// loaded from there, and a document made active per test.
    /// </summary>
    internal static class VaultHost
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dynamovault-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly Application Application = new Application();
        internal static readonly UIApplication UiApplication = new UIApplication(Application);

        static VaultHost()
        {
            Directory.CreateDirectory(Root);
            // Globals.Initialize reads Windows system information, which Mono lacks; the values it
            // would take from Revit and the settings folder are set directly.
            Set(nameof(Globals.RevitVersionNumber), Application.VersionNumber);
            Set(nameof(Globals.RevitSubVersionNumber), Application.SubVersionNumber);
            Set(nameof(Globals.AddinSettingsDirectory), Path.Combine(Root, "Settings"));
            Directory.CreateDirectory(Globals.AddinSettingsDirectory);
            i18n.Initialize();
            telretia.Core.Settings.Settings.Initialize();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        }

        private static void Set(string property, object value)
        {
            typeof(Globals).GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
        }

        internal static Document OpenDocument(string title)
        {
            var document = new Document(Application, title);
            UiApplication.ActiveUIDocument = new UIDocument(document);
            Globals.SetContext(UiApplication);
            return document;
        }

        internal static string Write(string name, string text)
        {
            string path = Path.Combine(Root, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A Dynamo 2.19 graph with two inputs, a number "Count" (id a…) and an element selection
        /// "Element" (id c…), each wired to a watch, "Result" (id b…) and "Picked" (id d…).
        /// </summary>
        internal static JObject Graph(string name)
        {
            return JObject.Parse(@"{
  'Uuid': '" + Guid.NewGuid() + @"', 'IsCustomNode': false, 'Name': '" + name + @"', 'Description': 'test graph',
  'Inputs': [ { 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Name': 'Count', 'Type': 'number', 'Value': '3' },
              { 'Id': 'cccccccccccccccccccccccccccccccc', 'Name': 'Element', 'Type': 'selection', 'Value': '' } ],
  'Outputs': [],
  'Nodes': [
    { 'ConcreteType': 'CoreNodeModels.Input.DoubleInput, CoreNodeModels', 'NodeType': 'NumberInputNode', 'NumberType': 'Double',
      'MinimumValue': 0, 'MaximumValue': 10, 'InputValue': 3.0, 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Inputs': [], 'Outputs': [ { 'Id': 'p1' } ] },
    { 'ConcreteType': 'CoreNodeModels.Watch, CoreNodeModels', 'NodeType': 'ExtensionNode',
      'Id': 'bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb', 'Inputs': [ { 'Id': 'p2' } ], 'Outputs': [ { 'Id': 'p3' } ] },
    { 'ConcreteType': 'Dynamo.Nodes.DSModelElementSelection, DSRevitNodesUI', 'NodeType': 'ExtensionNode', 'InstanceId': [],
      'Id': 'cccccccccccccccccccccccccccccccc', 'Inputs': [], 'Outputs': [ { 'Id': 'p4' } ] },
    { 'ConcreteType': 'CoreNodeModels.Watch, CoreNodeModels', 'NodeType': 'ExtensionNode',
      'Id': 'dddddddddddddddddddddddddddddddd', 'Inputs': [ { 'Id': 'p5' } ], 'Outputs': [ { 'Id': 'p6' } ] }
  ],
  'Connectors': [ { 'Start': 'p1', 'End': 'p2', 'Id': 'c1' }, { 'Start': 'p4', 'End': 'p5', 'Id': 'c2' } ],
  'Dependencies': [],
  'NodeLibraryDependencies': [],
  'View': { 'Dynamo': { 'Version': '2.19.3.6394', 'RunType': 'Manual' },
    'NodeViews': [ { 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Name': 'Count', 'IsSetAsInput': true },
                   { 'Id': 'bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb', 'Name': 'Result', 'IsSetAsInput': false },
                   { 'Id': 'cccccccccccccccccccccccccccccccc', 'Name': 'Element', 'IsSetAsInput': true },
                   { 'Id': 'dddddddddddddddddddddddddddddddd', 'Name': 'Picked', 'IsSetAsInput': false } ] }
}");
        }

        /// <summary>
        /// Writes the chosen element of each selection input into its node, as a run does, and
        /// returns the graph's path.
        /// </summary>
        internal static string WriteWithSelections(string json, IEnumerable<DynamoInputDescriptor> inputs)
        {
            JObject graph = JObject.Parse(json);
            foreach (DynamoInputDescriptor input in inputs.Where(input => DynamoInputValues.IsSelection(input.Kind)))
                DynamoInputValues.ApplySelection(graph["Nodes"].OfType<JObject>().Single(node => (string)node["Id"] == input.NodeId), input);
            return Write(Guid.NewGuid().ToString("N") + ".dyn", graph.ToString());
        }
    }
}
