using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace telretia.Core.Tests
{
    /// <summary>
    /// The runtime keeps its services in static state (Globals, Logger, Settings, the current
    /// runtime), so the tests that use it run one after another, with the add-in folders in a
    /// temporary directory instead of the user's profile.
    /// </summary>
    [CollectionDefinition("Runtime statics")]
    public class RuntimeCollection { }

    internal static class RuntimeFixture
    {
        internal static string UseTemporaryFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "telretia-core-tests-" + Guid.NewGuid().ToString("N"));
            SetGlobal("AddinBaseDirectory", root);
            SetGlobal("AddinLogDirectory", Path.Combine(root, "Logs"));
            SetGlobal("AddinSettingsDirectory", Path.Combine(root, "Settings"));
            return root;
        }

        internal static void SetGlobal(string name, object value)
        {
            typeof(Globals).GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }

        internal static void Delete(string root)
        {
            try { Directory.Delete(root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal static void SetField(object target, string name, object value)
        {
            Type type = target as Type ?? target.GetType();
            type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(target is Type ? null : target, value);
        }
    }
}
