/*
 * Warms up the Dynamo engine once per AppDomain by calling its private startup methods through
 * reflection. It leaves the engine started without UI, in manual run mode, with no graph loaded.
 * TryPreheat gates the work on AppDomain flags and settings, PreheatCore builds the model and
 * rolls it back if any step throws, and PreheatPython then primes each installed Python evaluator
 * under a machine-wide named mutex. The built model is parked under an AppDomain key so
 * PrepareForExecution can finish document-manager setup just before a graph runs; that call must
 * come after preheat and before execution. RecordExecutionContext and RequiresModelRestart share
 * weak references to the model and document to tell whether either has changed since the last
 * recorded run.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace telretia.Modules.DynamoVault
{
    /// <summary>
    /// Prepares the Dynamo 2022 engine ahead of graph execution without loading the graph.
    /// </summary>
    internal static class DynamoVaultPreheat
    {
        /// <summary>
        /// The attempt flag is stored as AppDomain data, so it lasts for the AppDomain's lifetime
        /// and is visible to any code reading the same key.
        /// </summary>
        private const string AttemptKey = "telretia.DynamoVault.Preheat.Attempted";
        /// <summary>
        /// Holds the model whose document setup was deferred; cleared once PrepareForExecution
        /// finishes or finds the model replaced.
        /// </summary>
        private const string PendingModelKey = "telretia.DynamoVault.Preheat.PendingModel";
        /// <summary>
        /// These two keys hold WeakReferences, so recording the context does not keep the model or
        /// document alive.
        /// </summary>
        private const string ContextModelKey = "telretia.DynamoVault.Execution.Model";
        private const string ContextDocumentKey = "telretia.DynamoVault.Execution.Document";
        private const System.Reflection.BindingFlags PrivateStatic = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;

        internal static void TryPreheat(UIApplication application)
        {
            // Returns when either attempt key holds true; a missing or non-bool value counts as
            // not attempted.
            if (application == null || AppDomain.CurrentDomain.GetData(AttemptKey) is bool attempted && attempted ||
                AppDomain.CurrentDomain.GetData("telretia.DynamoVault.Preheat2023.Attempted") is bool legacyAttempted && legacyAttempted) return;
            // The flag is set before the settings checks and before any work, so a preheat that is
            // skipped or fails midway is never tried again in this AppDomain.
            AppDomain.CurrentDomain.SetData(AttemptKey, true);

            if (Core.Settings.Settings.HasLoadFailure) { Core.Logger.Write("Dynamo preheat skipped: settings could not be loaded safely.", Core.LogLevel.Warning); return; }
            if (!Core.Settings.Settings.DynamoVaultPreheat.Value) { Core.Logger.Write("Dynamo preheat skipped: disabled in settings.", Core.LogLevel.Info); return; }

            var timer = Stopwatch.StartNew();
            // step is passed by reference and updated as PreheatCore advances, so the failure log
            // names the last step that began.
            string step = "load Dynamo integration";
            Core.Logger.Write($"Dynamo preheat started. Active document: {application.ActiveUIDocument != null}.", Core.LogLevel.Info);
            // Every failure is caught here and only logged; the caller never sees an exception.
            try { PreheatCore(application, timer, ref step); }
            catch (Exception exception)
            {
                Core.Logger.Write($"Dynamo preheat failed at '{step}' after {timer.ElapsedMilliseconds} ms. No automatic retry will be made.", Core.LogLevel.Error);
                Core.Logger.Write(exception, Core.LogLevel.Error);
            }
        }

        /// <summary>
        /// Keeping this body out of TryPreheat means the Dynamo types it references are resolved
        /// when this method is compiled, inside TryPreheat's try, so a missing Dynamo assembly is
        /// caught and logged there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PreheatCore(UIApplication application, Stopwatch timer, ref string step)
        {
            var dynamoType = typeof(Dynamo.Applications.DynamoRevit);
            var version = dynamoType.Assembly.GetName().Version;
            Core.Logger.Write($"Dynamo preheat integration loaded. Version: {version}; state: {GetState()}; elapsed: {timer.ElapsedMilliseconds} ms.", Core.LogLevel.Info);

            // A model that already exists is never replaced or shut down by preheat.
            if (Dynamo.Applications.DynamoRevit.RevitDynamoModel != null)
            {
                Core.Logger.Write($"Dynamo preheat skipped: an existing Dynamo model is retained. State: {GetState()}.", Core.LogLevel.Info);
                return;
            }

            step = "check Dynamo startup members";

            // All private members, including the two document methods used later by
            // PrepareForExecution, are looked up before anything runs, so a Dynamo build lacking
            // any of them fails here with no state changed.
            var initialize = RequireMethod(dynamoType, "InitializeCore", typeof(Dynamo.Applications.DynamoRevitCommandData));
            var updatePath = RequireMethod(dynamoType, "UpdateSystemPathForProcess");
            var createModel = RequireMethod(dynamoType, "InitializeCoreModel", typeof(Dynamo.Applications.DynamoRevitCommandData));
            var modelType = typeof(Dynamo.Applications.Models.RevitDynamoModel);
            var initializeDocuments = RequireInstanceMethod(modelType, "InitializeDocumentManager");
            var postInitialize = RequireInstanceMethod(modelType, "HandlePostInitialization");

            var commandField = dynamoType.GetField("extCommandData", PrivateStatic) ??
                throw new MissingFieldException(dynamoType.FullName, "extCommandData");
            // The state setter may be a static one on DynamoRevit or an instance one on the model,
            // depending on which property GetStateProperty finds; its parameter type supplies the
            // enum parsed below.
            var setState = GetStateProperty()?.GetSetMethod(true);
            if (setState == null)
                throw new MissingMethodException(dynamoType.FullName, "set_State");

            var stateType = setState.GetParameters()[0].ParameterType;
            // Enum.Parse throws if either name is absent, which also happens before any startup
            // step runs.
            var startedState = Enum.Parse(stateType, "StartedUIless");
            var notStartedState = Enum.Parse(stateType, "NotStarted");
            // Saved so a rollback can put the static command data back exactly as it was.
            var previousCommandData = commandField.GetValue(null);
            // The journal entries ask for a start with no UI, automation on, forced manual run and
            // no model shutdown; bool.ToString stores them as "True" and "False".
            var command = new Dynamo.Applications.DynamoRevitCommandData
            {
                Application = application,
                JournalData = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "dynShowUI", false.ToString() },
                    { "dynAutomation", true.ToString() },
                    { "dynPathExecute", false.ToString() },
                    { "dynForceManualRun", true.ToString() },
                    { "dynModelShutDown", false.ToString() }
                }
            };

            // Becomes true only once a model exists, so the rollback shuts down only a model that
            // this call created.
            bool ownsModel = false;
            try
            {
                RunStep("initialize Dynamo core", () => { Invoke(initialize, null, command); }, timer, ref step);
                // Command data is stored only after InitializeCore succeeds; if any step throws,
                // the rollback still writes back the saved value.
                commandField.SetValue(null, command);
                RunStep("prepare Dynamo process paths", () => { Invoke(updatePath, null); }, timer, ref step);
                RunStep("create Dynamo engine", () =>
                {
                    Dynamo.Applications.DynamoRevit.RevitDynamoModel = (Dynamo.Applications.Models.RevitDynamoModel)Invoke(createModel, null, command);
                    ownsModel = Dynamo.Applications.DynamoRevit.RevitDynamoModel != null;
                    if (!ownsModel) throw new InvalidOperationException("Dynamo did not return an initialized model.");
                    // Manual run type keeps the home workspace from evaluating on its own before a
                    // graph is deliberately run.
                    if (Dynamo.Applications.DynamoRevit.RevitDynamoModel.CurrentWorkspace is Dynamo.Graph.Workspaces.HomeWorkspaceModel workspace)
                        workspace.RunSettings.RunType = Dynamo.Models.RunType.Manual;
                }, timer, ref step);
                RunStep("register Dynamo host process", () =>
                {
                    var updateManager = Dynamo.Applications.DynamoRevit.RevitDynamoModel.GetType().GetProperty("UpdateManager")?.GetValue(Dynamo.Applications.DynamoRevit.RevitDynamoModel);
                    // A missing update manager is tolerated and skips registration, but a manager
                    // without the register method throws.
                    if (updateManager == null) return;
                    var register = updateManager.GetType().GetMethod("RegisterExternalApplicationProcessId", new[] { typeof(int) }) ??
                        throw new MissingMethodException(updateManager.GetType().FullName, "RegisterExternalApplicationProcessId");
                    // The Process object is disposed right after its Id is read.
                    using (var process = Process.GetCurrentProcess()) Invoke(register, updateManager, process.Id);
                }, timer, ref step);

                step = "publish initialized Dynamo engine";
                // A static setter is invoked with a null target, an instance setter with the
                // model.
                Invoke(setState, setState.IsStatic ? null : Dynamo.Applications.DynamoRevit.RevitDynamoModel, startedState);
                // Storing the model under the pending key marks that document setup still remains
                // for PrepareForExecution.
                AppDomain.CurrentDomain.SetData(PendingModelKey, Dynamo.Applications.DynamoRevit.RevitDynamoModel);

                Core.Logger.Write($"Dynamo engine preheat completed. Duration: {timer.ElapsedMilliseconds} ms; state: {GetState()}; active document: {application.ActiveUIDocument != null}; workspace nodes: {Dynamo.Applications.DynamoRevit.RevitDynamoModel.CurrentWorkspace?.Nodes.Count() ?? 0}. Document post-initialization deferred; native document events remain registered; no graph was opened or executed.", Core.LogLevel.Info);

            }
            catch (Exception exception)
            {
                // Rollback order: shut down the owned model, reset its state to NotStarted, clear
                // the static model, then restore the command data and clear the pending key.
                try
                {
                    if (ownsModel)
                    {
                        Dynamo.Applications.DynamoRevit.RevitDynamoModel.ShutDown(false);
                        Invoke(setState, setState.IsStatic ? null : Dynamo.Applications.DynamoRevit.RevitDynamoModel, notStartedState);
                        Dynamo.Applications.DynamoRevit.RevitDynamoModel = null;
                    }
                    commandField.SetValue(null, previousCommandData);
                    AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                }
                catch (Exception rollbackException)
                {
                    // If the rollback itself throws, the original and rollback exceptions are
                    // carried together to TryPreheat's log.
                    throw new AggregateException("Dynamo preheat failed and its startup state could not be fully restored.", exception, rollbackException);
                }
                // A bare rethrow keeps the original stack trace for the failure log.
                throw;
            }

            // Python failures are counted, not thrown, so the prepared engine stays in place; for
            // example, one of three evaluators failing logs a Warning reporting 1.
            int pythonPrepared = PreheatPython(timer);
            Core.Logger.Write($"Dynamo preheat completed. Duration: {timer.ElapsedMilliseconds} ms; Python engines not fully prepared: {pythonPrepared}; active document: {application.ActiveUIDocument != null}; no graph was opened or executed.",
                pythonPrepared == 0 ? Core.LogLevel.Info : Core.LogLevel.Warning);
        }

        private static int PreheatPython(Stopwatch timer)
        {
            int failed = 0;
            // Every evaluator path below is resolved relative to the Dynamo core folder.
            string root = Dynamo.Applications.DynamoRevitApp.DynamoCorePath;
            (string Path, string Type, string Method, string Name)[] engines =
            {
                ("DSCPython.dll", "DSCPython.CPythonEvaluator", "EvaluatePythonScript", "CPython3"),
                ("DSIronPython.dll", "DSIronPython.IronPythonEvaluator", "EvaluateIronPythonScript", "IronPython2"),
                (System.IO.Path.Combine("Built-In packages", "packages", "PythonNet3Engine", "extra", "DSPythonNet3.dll"), "DSPythonNet3.DSPythonNet3Evaluator", "EvaluatePythonScript", "PythonNet3")
            };

            foreach (var engine in engines)
            {
                string path = System.IO.Path.Combine(root, engine.Path);
                // Evaluators that are not installed are skipped and do not count as failures.
                if (!File.Exists(path)) continue;

                string step = "acquire shared Python initialization lock";
                try
                {
                    // The mutex name is a hex SHA-256 of the upper-cased local application data
                    // path, so processes under the same user profile share one lock, and the
                    // Global prefix makes it visible across Windows sessions.
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        string product = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToUpperInvariant();
                        string name = "Global\\Telretia.DynamoPythonPreheat." + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(product))).Replace("-", "");
                        using (var mutex = new Mutex(false, name))
                        {
                            bool owned = false;
                            try
                            {
                                // Waits up to 10 seconds per evaluator; a timeout becomes that
                                // evaluator's failure rather than a block on startup.
                                try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                                catch (AbandonedMutexException)
                                {
                                    // An abandoned mutex is still acquired by this thread, so it
                                    // is treated as owned and released in the finally block.
                                    owned = true;
                                    Core.Logger.Write("Dynamo Python preheat recovered an abandoned initialization lock.", Core.LogLevel.Warning);
                                }
                                if (!owned) throw new TimeoutException("Another Revit process is still preparing a shared Python runtime.");
                                PreheatPythonEngine(path, engine.Type, engine.Method, engine.Name, timer, ref step);
                            }
                            finally { if (owned) mutex.ReleaseMutex(); }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failing evaluator increments the count and the loop moves on to the next
                    // one.
                    failed++;
                    Core.Logger.Write($"Dynamo {engine.Name} preheat failed at '{step}'. The prepared Dynamo engine is retained; Python will initialize on demand.", Core.LogLevel.Warning);
                    Core.Logger.Write(exception, Core.LogLevel.Error);
                }
            }
            return failed;
        }

        /// <summary>
        /// Runs an empty script first to start the runtime, then successively heavier imports, so
        /// the step name recorded on failure pinpoints which import broke.
        /// </summary>
        private static void PreheatPythonEngine(string path, string typeName, string methodName, string name, Stopwatch timer, ref string step)
        {
            System.Reflection.MethodInfo evaluate = null;
            RunStep($"load {name} evaluator", () =>
            {
                // LoadFrom with the full path loads the evaluator assembly into the current
                // AppDomain.
                var assembly = System.Reflection.Assembly.LoadFrom(path);
                var type = assembly.GetType(typeName, true);
                // Only a public static overload taking (string, IList, IList) matches; any other
                // signature raises MissingMethodException.
                evaluate = type.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null,
                    new[] { typeof(string), typeof(System.Collections.IList), typeof(System.Collections.IList) }, null) ??
                    throw new MissingMethodException(type.FullName, methodName);
                Core.Logger.Write($"Dynamo {name} preheat evaluator loaded. Version: {assembly.GetName().Version}.", Core.LogLevel.Debug);
            }, timer, ref step);

            RunStep($"initialize {name} runtime", () => { EvaluatePython(evaluate, string.Empty); }, timer, ref step);
            RunStep($"import {name} CLR and System", () => { EvaluatePython(evaluate, "import sys\nimport clr\nimport System\nfrom System import Enum\nfrom System.Collections.Generic import List"); }, timer, ref step);
            RunStep($"import {name} DesignScript geometry", () => { EvaluatePython(evaluate, "import clr\nclr.AddReference('ProtoGeometry')\nfrom Autodesk.DesignScript.Geometry import *"); }, timer, ref step);
            RunStep($"import {name} Revit API", () => { EvaluatePython(evaluate, "import clr\nclr.AddReference('RevitAPI')\nclr.AddReference('RevitAPIUI')\nfrom Autodesk.Revit.DB import *\nimport Autodesk.Revit.UI"); }, timer, ref step);
            RunStep($"import {name} Revit services and nodes", () => { EvaluatePython(evaluate, "import clr\nclr.AddReference('RevitServices')\nfrom RevitServices.Persistence import DocumentManager\nfrom RevitServices.Transactions import TransactionManager\nclr.AddReference('RevitNodes')\nimport Revit\nclr.ImportExtensions(Revit.Elements)\nclr.ImportExtensions(Revit.GeometryConversion)"); }, timer, ref step);
        }

        private static void EvaluatePython(System.Reflection.MethodInfo evaluate, string imports)
        {
            // Appends an OUT assignment to the script and passes two empty lists as the remaining
            // arguments; only a returned marker string counts as success.
            var result = Invoke(evaluate, null, imports + "\nOUT = 'telretia-dynamo-preheat-ready'\n", new System.Collections.ArrayList(), new System.Collections.ArrayList());
            // The comparison is ordinal, and a null or non-string result also fails.
            if (!string.Equals(result as string, "telretia-dynamo-preheat-ready", StringComparison.Ordinal))
                throw new InvalidOperationException("Python preheat did not return the expected completion marker.");
        }

        /// <summary>Performs document-only startup work immediately before an active execution request.</summary>
        internal static void PrepareForExecution(UIApplication application)
        {
            // Both pending keys are cleared when the model turns out replaced or after setup
            // succeeds; if setup throws they stay set, so a later call retries.
            var pending = AppDomain.CurrentDomain.GetData(PendingModelKey) ??
                          AppDomain.CurrentDomain.GetData("telretia.DynamoVault.Preheat2023.PendingModel");
            // No pending model means no setup was deferred, so the method returns without touching
            // the document.
            if (pending == null) return;
            // If the static model is no longer the one preheat stored, the deferred work no longer
            // applies, so the keys are dropped and Dynamo's own initialization is left as is.
            if (!ReferenceEquals(pending, Dynamo.Applications.DynamoRevit.RevitDynamoModel))
            {
                AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                AppDomain.CurrentDomain.SetData("telretia.DynamoVault.Preheat2023.PendingModel", null);
                Core.Logger.Write("Dynamo preheat model was replaced; normal Dynamo initialization is retained.", Core.LogLevel.Info);
                return;
            }

            var uiDocument = application?.ActiveUIDocument;
            var document = uiDocument?.Document;
            // Checked before any setup, so a missing or invalid document throws with the pending
            // key still in place.
            if (document == null || !document.IsValidObject)
                throw new InvalidOperationException(Core.i18n.GetString("DynamoVault.NoActiveDocument"));

            var timer = Stopwatch.StartNew();
            Core.Logger.Write("Preparing deferred Dynamo document materials for graph execution.", Core.LogLevel.Info);
            try
            {
                // The methods are resolved on the pending object's runtime type rather than on a
                // fixed type.
                var initializeDocuments = RequireInstanceMethod(pending.GetType(), "InitializeDocumentManager");
                var postInitialize = RequireInstanceMethod(pending.GetType(), "HandlePostInitialization");

                // The document manager is initialized before post-initialization runs.
                Invoke(initializeDocuments, pending);
                Invoke(postInitialize, pending);

                AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                AppDomain.CurrentDomain.SetData("telretia.DynamoVault.Preheat2023.PendingModel", null);
                // Recording the context here makes a following RequiresModelRestart return false
                // for the same model and document.
                RecordExecutionContext(application);
                Core.Logger.Write($"Deferred Dynamo document preparation completed in {timer.ElapsedMilliseconds} ms.", Core.LogLevel.Info);
            }
            catch
            {
                Core.Logger.Write("Deferred Dynamo document preparation failed; graph execution will not start.", Core.LogLevel.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns false only when no model exists or when the recorded model and document both
        /// match the current model and a valid active document.
        /// </summary>
        internal static bool RequiresModelRestart(UIApplication application)
        {
            var model = Dynamo.Applications.DynamoRevit.RevitDynamoModel;
            if (model == null) return false;
            var modelReference = AppDomain.CurrentDomain.GetData(ContextModelKey) as WeakReference;
            var documentReference = AppDomain.CurrentDomain.GetData(ContextDocumentKey) as WeakReference;
            // != on object operands compares references, so a missing record or a collected target
            // never equals a live model or document and forces a restart.
            return modelReference?.Target != (object)model ||
                   !(application?.ActiveUIDocument?.Document is Autodesk.Revit.DB.Document document) ||
                   !document.IsValidObject || documentReference?.Target != (object)document;
        }

        internal static void RecordExecutionContext(UIApplication application)
        {
            // Weak references let the model and document be collected; a collected target later
            // reads as null and makes RequiresModelRestart return true.
            AppDomain.CurrentDomain.SetData(ContextModelKey, new WeakReference(Dynamo.Applications.DynamoRevit.RevitDynamoModel));
            AppDomain.CurrentDomain.SetData(ContextDocumentKey, new WeakReference(application.ActiveUIDocument.Document));
        }

        /// <summary>
        /// Matches only private static methods with exactly these parameter types; any other match
        /// failure throws MissingMethodException.
        /// </summary>
        private static System.Reflection.MethodInfo RequireMethod(Type type, string name, params Type[] parameters) =>
            type.GetMethod(name, PrivateStatic, null, parameters, null) ??
            throw new MissingMethodException(type.FullName, name);

        /// <summary>
        /// Matches only parameterless private instance methods.
        /// </summary>
        private static System.Reflection.MethodInfo RequireInstanceMethod(Type type, string name) =>
            type.GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) ??
            throw new MissingMethodException(type.FullName, name);

        private static System.Reflection.PropertyInfo GetStateProperty()
        {
            // Prefers a public static ModelState on DynamoRevit and falls back to the model's
            // public instance State; returns null if neither exists.
            return typeof(Dynamo.Applications.DynamoRevit).GetProperty("ModelState", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static) ??
                   typeof(Dynamo.Applications.Models.RevitDynamoModel).GetProperty("State", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        }

        private static object GetState()
        {
            var property = GetStateProperty();
            // A static state is read without needing a model; an instance state needs the model,
            // and with no model the text NotStarted is reported instead.
            if (property != null && property.GetMethod.IsStatic) return property.GetValue(null);
            var model = Dynamo.Applications.DynamoRevit.RevitDynamoModel;
            return model == null ? "NotStarted" : property?.GetValue(model);
        }

        private static object Invoke(System.Reflection.MethodInfo method, object target, params object[] arguments)
        {
            // Unwraps reflection's TargetInvocationException so callers and logs see the inner
            // exception with its original stack trace.
            try { return method.Invoke(target, arguments); }
            catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                // Never reached, since Throw always throws; it only lets the catch block end
                // without returning a value.
                throw;
            }
        }

        private static void RunStep(string name, Action action, Stopwatch timer, ref string step)
        {
            // step is set before the action runs, so a throw leaves it naming this step.
            step = name;
            long before = timer.ElapsedMilliseconds;
            Core.Logger.Write($"Dynamo preheat step started: {name}.", Core.LogLevel.Debug);
            action();
            // Completion is logged only if the action returns; duration is the difference from the
            // start mark, e.g. 1200 ms before and 1850 ms now logs 650 ms.
            Core.Logger.Write($"Dynamo preheat step completed: {name}; duration: {timer.ElapsedMilliseconds - before} ms; total: {timer.ElapsedMilliseconds} ms.", Core.LogLevel.Info);
        }
    }
}
