// Starts the parts of the telretia runtime the module services read (strings, Globals with its
// folders), once per test run, inside a temporary folder that is removed when the run ends.
using System;
using System.IO;
using System.Reflection;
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
                AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                {
                    try { System.IO.Directory.Delete(Directory, true); } catch (Exception) { }
                };
                // LocalApplicationData (where Globals puts the add-in folders) follows XDG_DATA_HOME under Mono.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory);
                var application = new Application();
                try
                {
                    Globals.Initialize(new UIControlledApplication(new ControlledApplication(application)), new UIApplication(application));
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
                {
                    // Globals reads Windows-only machine facts (uptime, WMI) before it sets the
                    // folders; outside Windows the folders are set the way Initialize sets them.
                    string baseDirectory = Path.Combine(Directory, "telretia");
                    Set("AddinBaseDirectory", baseDirectory);
                    Set("AddinSettingsDirectory", Path.Combine(baseDirectory, "Settings"));
                    Set("ModuleDirectory_DialogHandler", Path.Combine(baseDirectory, "DialogHandler"));
                    System.IO.Directory.CreateDirectory(Globals.AddinSettingsDirectory);
                    System.IO.Directory.CreateDirectory(Globals.ModuleDirectory_DialogHandler);
                }
            }
        }

        private static void Set(string property, string value) =>
            typeof(Globals).GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
    }
}
