// Starts the parts of the telretia runtime the module services read (Globals with its folders),
// once per test run, inside a temporary folder that is removed when the run ends.
using System;
using System.IO;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using telretia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Modules.ChatDialog.Tests
{
    internal static class TestHost
    {
        private static readonly object SyncRoot = new object();
        private static bool _initialized;

        internal static string Directory { get; } = Path.Combine(Path.GetTempPath(), "telretia-chatdialog-" + Guid.NewGuid().ToString("N"));

        internal static void Initialize()
        {
            lock (SyncRoot)
            {
                if (_initialized) return;
                _initialized = true;
                System.IO.Directory.CreateDirectory(Directory);
                // LocalApplicationData (where Globals puts the add-in folders) follows XDG_DATA_HOME under Mono.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory);
                var application = new Application();
                var controlled = new ControlledApplication(application);
                Globals.Initialize(new UIControlledApplication(controlled), new UIApplication(application));
                AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                {
                    try { System.IO.Directory.Delete(Directory, true); } catch (Exception) { }
                };
            }
        }
    }
}
