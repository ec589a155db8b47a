using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace telretia.Core.Tests
{
    [Collection("Runtime statics")]
    public class RuntimeTests
    {
        /// <summary>
        /// The log goes to a new R2X_yyMMdd_HHmmss_&lt;guid&gt;.log in the log folder, and older
        /// logs beyond the limit of ten are removed when it is opened.
        /// </summary>
        [Fact]
        public void LoggerWritesANewFileAndKeepsTheNewestTen()
        {
            string root = RuntimeFixture.UseTemporaryFolders();
            try
            {
                string logs = Directory.CreateDirectory(Path.Combine(root, "Logs")).FullName;
                for (int i = 0; i < 12; i++)
                    File.WriteAllText(Path.Combine(logs, "R2X_old" + i + ".log"), "old");
                File.WriteAllText(Path.Combine(logs, "other.log"), "not a runtime log");

                Logger.Initialize();
                Logger.Write("entry from the test", LogLevel.Warning);
                Logger.Flush();
                string path = Logger.LogFilePath;
                Logger.BeginShutdown();
                Logger.FinishShutdown();

                Assert.Matches(@"^R2X_\d{6}_\d{6}_[0-9a-f]{32}\.log$", Path.GetFileName(path));
                Assert.Contains("| WARNING |", File.ReadAllText(path));
                Assert.Contains("entry from the test", File.ReadAllText(path));
                Assert.Equal(10, Directory.GetFiles(logs, "R2X*.log").Length);
                Assert.True(File.Exists(Path.Combine(logs, "other.log")));
            }
            finally
            {
                RuntimeFixture.Delete(root);
            }
        }

        /// <summary>
        /// Without strings for the host's language, the English strings are used.
        /// </summary>
        [Fact]
        public void StringsFallBackToEnglishForALanguageWithoutResource()
        {
            RuntimeFixture.SetGlobal("RevitLanguage", LanguageType.German);
            try
            {
                i18n.Initialize();
                Assert.Equal("Settings", i18n.GetString("WindowTitle_Settings"));
            }
            finally
            {
                RuntimeFixture.SetGlobal("RevitLanguage", LanguageType.English_USA);
            }
        }

        /// <summary>
        /// Operations are counted while the runtime accepts work: a stop is deferred while one is
        /// open and the runtime stays usable. A stop step that failed is run again on the next
        /// attempt, while steps that completed are not repeated.
        /// </summary>
        [Fact]
        public void StopWaitsForOperationsAndResumesFailedSteps()
        {
            string root = RuntimeFixture.UseTemporaryFolders();
            var runtime = new TelretiaRuntime();
            try
            {
                Assert.Null(TelretiaRuntime.EnterOperation());

                // The state Start leaves behind (Start itself needs the loader host, which names WPF).
                RuntimeFixture.SetField(typeof(TelretiaRuntime), "_current", runtime);
                RuntimeFixture.SetField(runtime, "_application", new UIControlledApplication(null));
                RuntimeFixture.SetField(runtime, "_accepting", true);
                // Module discovery loads every type of the assembly, which fails for the WPF ones
                // under Mono; this test runs with no modules.
                RuntimeFixture.SetField(typeof(TelretiaModules), "_all", new List<TelretiaModule>());

                IDisposable operation = TelretiaRuntime.EnterOperation();
                Assert.NotNull(operation);
                Assert.False(runtime.PrepareStop());
                Assert.True(TelretiaRuntime.IsActive);
                Assert.True(runtime.CanContinueAfterFailedStop);
                operation.Dispose();

                // First attempt: unregistering the Revit events fails (no controlled application).
                var first = Assert.Throws<AggregateException>(() => runtime.Stop(true));
                Assert.False(TelretiaRuntime.IsActive);
                Assert.Null(TelretiaRuntime.EnterOperation());
                Assert.Contains(first.InnerExceptions, e => e.Message.EndsWith(": RevitEvents"));
                Assert.True(runtime.CanRetryFailedStop);

                // Completed steps are skipped: change tracking cleared by the first attempt is not
                // cleared again.
                var document = new Document();
                DocumentChangeTracker.RememberCategories(document, new Dictionary<long, long> { { 1, 2 } });
                RuntimeFixture.SetField(runtime, "_application", new UIControlledApplication(new ControlledApplication(new Application())));
                var second = Record.Exception(() => runtime.Stop(true)) as AggregateException;
                Assert.DoesNotContain(second?.InnerExceptions ?? Enumerable.Empty<Exception>(), e => e.Message.EndsWith(": RevitEvents"));
                Assert.Contains(document, DocumentChangeTracker.GetSnapshots().Keys);
            }
            finally
            {
                DocumentChangeTracker.ClearAll();
                RuntimeFixture.SetField(typeof(TelretiaRuntime), "_current", null);
                RuntimeFixture.SetField(typeof(TelretiaModules), "_all", null);
                if (Logger.IsShutdownComplete) Logger.FinishShutdown();
                RuntimeFixture.Delete(root);
            }
        }
    }
}

namespace telretia.Core.Tests
{
    [Collection("Runtime statics")]
    public class RevitEventTests
    {
        private sealed class SelectionModule : TelretiaModule
        {
            internal override int Order => 0;
            internal int Calls;
            internal override void OnSelectionChanged(Autodesk.Revit.UI.Events.SelectionChangedEventArgs e) => Calls++;
        }

        /// <summary>
        /// Revit's selection changes reach the modules' OnSelectionChanged hook while the runtime
        /// accepts work, and not once it stopped accepting.
        /// </summary>
        [Fact]
        public void SelectionChangesReachModulesOnlyWhileTheRuntimeAcceptsWork()
        {
            var module = new SelectionModule();
            var runtime = new TelretiaRuntime();
            var application = new UIControlledApplication(new ControlledApplication(new Application()));
            var args = new Autodesk.Revit.UI.Events.SelectionChangedEventArgs(new Document(), new List<ElementId>());
            try
            {
                RuntimeFixture.SetField(typeof(TelretiaModules), "_all", new List<TelretiaModule> { module });
                RuntimeFixture.SetField(typeof(TelretiaRuntime), "_current", runtime);
                RuntimeFixture.SetField(runtime, "_accepting", true);
                RevitEvents.Register(application);

                application.RaiseSelectionChanged(null, args);
                Assert.Equal(1, module.Calls);

                RuntimeFixture.SetField(runtime, "_accepting", false);
                application.RaiseSelectionChanged(null, args);
                Assert.Equal(1, module.Calls);
            }
            finally
            {
                RevitEvents.Unregister(application);
                RuntimeFixture.SetField(typeof(TelretiaRuntime), "_current", null);
                RuntimeFixture.SetField(typeof(TelretiaModules), "_all", null);
            }
        }
    }
}
