/*
 * Points the add-in's base and settings folders, which are non-public static Globals properties,
 * at a fresh temporary folder by reflection. A static lock is held from construction to Dispose,
 * so tests using it run one at a time. Monitor.Exit throws on a thread that does not hold the
 * lock, so creation and Dispose must run on one thread.
 */
using System;
using System.IO;
using System.Reflection;
using telretia.Core;

namespace Modules.Assembly.Tests
{
    /// <summary>Points the add-in's base and settings folders at a temporary folder for the test.</summary>
    internal sealed class TestFolders : IDisposable
    {
        private static readonly object Sync = new object();

        internal TestFolders()
        {
            System.Threading.Monitor.Enter(Sync);
            Root = Path.Combine(Path.GetTempPath(), "telretia-assembly-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Set("AddinBaseDirectory", Root);
            Set("AddinSettingsDirectory", Path.Combine(Root, "Settings"));
        }

        internal string Root { get; }

        private static void Set(string name, string value) =>
            typeof(Globals).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        public void Dispose()
        {
            // Exit sits in finally, so a failed delete still releases the lock.
            try { Directory.Delete(Root, true); }
            finally { System.Threading.Monitor.Exit(Sync); }
        }
    }
}
