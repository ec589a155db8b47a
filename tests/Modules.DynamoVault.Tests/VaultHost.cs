using System;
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
        /// A Dynamo 2.19 graph: a number input (id a…) wired to a watch named "Result" (id b…).
        /// </summary>
        internal static JObject Graph(string name)
        {
            return JObject.Parse(@"{
  'Uuid': '" + Guid.NewGuid() + @"', 'IsCustomNode': false, 'Name': '" + name + @"', 'Description': 'test graph',
  'Inputs': [ { 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Name': 'Count', 'Type': 'number', 'Value': '3' } ],
  'Outputs': [],
  'Nodes': [
    { 'ConcreteType': 'CoreNodeModels.Input.DoubleInput, CoreNodeModels', 'NodeType': 'NumberInputNode', 'NumberType': 'Double',
      'InputValue': 3.0, 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Inputs': [], 'Outputs': [ { 'Id': 'p1' } ] },
    { 'ConcreteType': 'CoreNodeModels.Watch, CoreNodeModels', 'NodeType': 'ExtensionNode',
      'Id': 'bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb', 'Inputs': [ { 'Id': 'p2' } ], 'Outputs': [ { 'Id': 'p3' } ] }
  ],
  'Connectors': [ { 'Start': 'p1', 'End': 'p2', 'Id': 'c1' } ],
  'Dependencies': [],
  'NodeLibraryDependencies': [],
  'View': { 'Dynamo': { 'Version': '2.19.3.6394', 'RunType': 'Manual' },
    'NodeViews': [ { 'Id': 'aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa', 'Name': 'Count', 'IsSetAsInput': true },
                   { 'Id': 'bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb', 'Name': 'Result', 'IsSetAsInput': false } ] }
}");
        }
    }
}
