using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace telretia.Core.Tests
{
    public class RuntimePackageTests
    {
        private static string RuntimeRoot
        {
            get
            {
                string bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string configuration = Path.GetFileName(bin);
                return Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "002_loader", "bin", configuration, "runtime"));
            }
        }

        /// <summary>
        /// The build's package beside loader.dll is accepted by the loader's PackageDescription and
        /// its Load creates the runtime entry type from the package folder. The load runs in its own
        /// application domain, where telretia.dll is not yet loaded from the test folder.
        /// </summary>
        [Fact]
        public void BuiltPackageIsAcceptedAndCreatesTheRuntime()
        {
            string latest = File.ReadAllText(Path.Combine(RuntimeRoot, "latest.txt")).Trim();
            Assert.StartsWith("builds/", latest);
            string entry = Path.GetFullPath(Path.Combine(RuntimeRoot, latest));
            string packageFolder = Path.GetDirectoryName(entry);
            Assert.False(File.Exists(Path.Combine(packageFolder, "loader.dll")));
            Assert.False(File.Exists(Path.Combine(packageFolder, "RevitAPIUI.dll")));

            // The domain's base folder stands for the add-in folder: the loader and the Revit
            // libraries, but no telretia.dll, which comes from the package only.
            string addin = Path.Combine(Path.GetTempPath(), "telretia-addin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(addin);
            foreach (string name in new[] { "loader.dll", "RevitAPI.dll", "RevitAPIUI.dll", "AdWindows.dll", Path.GetFileName(typeof(PackageProbe).Assembly.Location) })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(addin, name));
            AppDomain domain = AppDomain.CreateDomain("package", null, new AppDomainSetup { ApplicationBase = addin });
            try
            {
                var probe = (PackageProbe)domain.CreateInstanceAndUnwrap(typeof(PackageProbe).Assembly.FullName, typeof(PackageProbe).FullName);
                string[] result = probe.Load(entry);
                Assert.Equal("telretia.Core.TelretiaRuntime", result[0]);
                Assert.Equal(entry, result[1], ignoreCase: true);
            }
            finally
            {
                AppDomain.Unload(domain);
                try { Directory.Delete(addin, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public sealed class PackageProbe : MarshalByRefObject
        {
            public string[] Load(string entry)
            {
                Type description = Type.GetType("loader.PackageDescription, loader", true);
                object package = description.GetMethod("Read", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { entry, "2024", Environment.Version.Major });
                object runtime = description.GetMethod("Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(package, null);
                return new[] { runtime.GetType().FullName, runtime.GetType().Assembly.Location };
            }
        }
    }
}
