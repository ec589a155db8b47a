/*
 * Starts Dynamo's Revit engine without a user interface once per process, then warms each
 * installed Python evaluator by running small import scripts. It reaches Dynamo's non-public
 * startup members through reflection. TryPreheat guards the work with a process-wide AppDomain
 * flag and the settings checks. PreheatCore builds the model and publishes it under
 * PendingModelKey, and PreheatPython runs only if the engine was built. Document manager setup and
 * post-initialization are held back until PrepareForExecution, which a caller must invoke before a
 * graph runs while a valid document is active. RecordExecutionContext and RequiresModelRestart
 * share weak references in AppDomain data to tell whether the active document has changed since
 * the last prepared run.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Dynamo.Applications;
using telretia.Core;

namespace telretia.Modules.DynamoVault
{
    // Once per Revit process, try to prepare Dynamo's Revit runtime ahead of first use.
    // This is a best effort.
    internal static class DynamoVaultPreheat
    {
        /// <summary>
        /// These AppDomain data keys are shared across calls: PendingModelKey holds the headless
        /// model object until PrepareForExecution consumes it, and the two context keys hold
        /// WeakReference records written by RecordExecutionContext.
        /// </summary>
        private const string AttemptKey = "telretia.DynamoVault.Preheat.Attempted";
        private const string PendingModelKey = "telretia.DynamoVault.Preheat.PendingModel";
        private const string ContextModelKey = "telretia.DynamoVault.Execution.Model";
        private const string ContextDocumentKey = "telretia.DynamoVault.Execution.Document";
        private const BindingFlags PrivateStatic = BindingFlags.Static | BindingFlags.NonPublic;

        internal static void TryPreheat(UIApplication application)
        {
            // Returns early only when an application is given and either attempt key already holds
            // true, so a second call in the same process does nothing.
            if (application != null &&
                (AppDomain.CurrentDomain.GetData(AttemptKey) as bool? == true ||
                 AppDomain.CurrentDomain.GetData("telretia.DynamoVault.Preheat2023.Attempted") as bool? == true))
            {
                return;
            }

            // The flag is set before the settings checks, so a skip for unreadable or disabled
            // settings also counts as this process's one attempt.
            AppDomain.CurrentDomain.SetData(AttemptKey, true);
            if (Core.Settings.Settings.HasLoadFailure)
            {
                Logger.Write("Dynamo preheat skipped: settings could not be loaded safely.", LogLevel.Warning);
                return;
            }

            if (!Core.Settings.Settings.DynamoVaultPreheat.Value)
            {
                Logger.Write("Dynamo preheat skipped: disabled in settings.", LogLevel.Info);
                return;
            }

            var timer = Stopwatch.StartNew();
            // step is passed by reference into PreheatCore and RunStep, so the catch below reports
            // the last step that started; this first value covers loading the Dynamo types.
            var step = "load Dynamo integration";
            Logger.Write($"Dynamo preheat started. Active document: {application.ActiveUIDocument != null}.", LogLevel.Info);
            try
            {
                // Any failure, including one raised while cleaning up inside PreheatCore, is
                // logged here and never rethrown, so preheat cannot fail the caller.
                PreheatCore(application, timer, ref step);
            }
            catch (Exception ex)
            {
                Logger.Write($"Dynamo preheat failed at '{step}' after {timer.ElapsedMilliseconds} ms. No automatic retry will be made.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        /// <summary>
        /// Kept out of line so the Dynamo types are resolved only when PreheatCore is first called
        /// inside TryPreheat's try; a missing Dynamo assembly then lands in that catch instead of
        /// escaping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PreheatCore(
            UIApplication application,
            Stopwatch timer,
            ref string step)
        {
            var dynamoType = typeof(DynamoRevit);
            var dynamoVersion = dynamoType.Assembly.GetName().Version;
            Logger.Write(
                $"Dynamo preheat integration loaded. Version: {dynamoVersion}; state: {GetState()}; elapsed: {timer.ElapsedMilliseconds} ms.",
                LogLevel.Info);

            // An engine Dynamo has already created is left as is; none of the startup below runs
            // and no pending model is published.
            if (DynamoRevit.RevitDynamoModel != null)
            {
                Logger.Write("Dynamo preheat skipped: an existing Dynamo model is retained. State: " + GetState() + ".", LogLevel.Info);
                return;
            }

            // Every member is resolved before any state is changed, so a Dynamo build lacking one
            // fails here with nothing to undo.
            step = "check Dynamo startup members";
            var initialize = RequireMethod(dynamoType, "InitializeCore", typeof(DynamoRevitCommandData));
            var updatePath = RequireMethod(dynamoType, "UpdateSystemPathForProcess");
            var createModel = RequireMethod(dynamoType, "InitializeCoreModel", typeof(DynamoRevitCommandData));
            var modelType = typeof(Dynamo.Applications.Models.RevitDynamoModel);
            RequireInstanceMethod(modelType, "InitializeDocumentManager");
            RequireInstanceMethod(modelType, "HandlePostInitialization");
            var commandField = dynamoType.GetField(
                "extCommandData",
                BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingFieldException(dynamoType.FullName, "extCommandData");

            // The state type comes from the setter's parameter, so one path serves both a static
            // ModelState and an instance State; Enum.Parse throws if either named value is absent.
            var setter = GetStateProperty()?.GetSetMethod(true);
            if (setter == null) throw new MissingMethodException(dynamoType.FullName, "set_State");
            var stateType = setter.GetParameters()[0].ParameterType;
            var uiless = Enum.Parse(stateType, "StartedUIless");
            var notStarted = Enum.Parse(stateType, "NotStarted");
            // Saved so the catch can put back whatever command data was there before this attempt.
            object previousCommand = commandField.GetValue(null);

            var command = new DynamoRevitCommandData
            {
                Application = application,
                // This headless command data follows Dynamo's automation
                // journal shape. It does not load a graph or execute anything.
                JournalData = new Dictionary<string, string>
                {
                    { "dynShowUI", false.ToString() },
                    { "dynAutomation", true.ToString() },
                    { "dynPathExecute", false.ToString() },
                    { "dynForceManualRun", true.ToString() },
                    { "dynModelShutDown", false.ToString() }
                }
            };
            // Becomes true only after InitializeCoreModel returns a model, so cleanup shuts down
            // only a model this method created.
            var ownsModel = false;

            try
            {
                // The command data is stored into extCommandData only after InitializeCore
                // returns; if that call throws, the catch still writes previousCommand back.
                RunStep("initialize Dynamo core", () => Invoke(initialize, null, command), timer, ref step);
                commandField.SetValue(null, command);
                RunStep("prepare Dynamo process paths", () => Invoke(updatePath, null), timer, ref step);

                RunStep("create Dynamo engine", () =>
                {
                    DynamoRevit.RevitDynamoModel =
                        (Dynamo.Applications.Models.RevitDynamoModel)Invoke(createModel, null, command);
                    // ownsModel is set before the null check, so a null result throws with
                    // ownsModel false and cleanup skips ShutDown.
                    ownsModel = DynamoRevit.RevitDynamoModel != null;
                    if (!ownsModel) throw new InvalidOperationException("Dynamo did not return an initialized model.");

                    if (DynamoRevit.RevitDynamoModel.CurrentWorkspace is Dynamo.Graph.Workspaces.HomeWorkspaceModel home)
                    {
                        // Avoid automatic graph evaluation.
                        home.RunSettings.RunType = Dynamo.Models.RunType.Manual;
                    }
                }, timer, ref step);
                RunStep("register Dynamo host process", () =>
                {
                    // DocumentManager and post-initialization are deferred until execution.
                    var updateManager = DynamoRevit.RevitDynamoModel.GetType()
                        .GetProperty("UpdateManager")?.GetValue(DynamoRevit.RevitDynamoModel);
                    // A model without an UpdateManager property, or with a null one, skips
                    // registration without error.
                    if (updateManager == null) return;
                    var register = updateManager.GetType().GetMethod(
                        "RegisterExternalApplicationProcessId",
                        [typeof(int)])
                        ?? throw new MissingMethodException(updateManager.GetType().FullName,
                            "RegisterExternalApplicationProcessId");
                    // The Process handle is disposed when the lambda ends; only its Id is passed
                    // on.
                    using var process = Process.GetCurrentProcess();
                    Invoke(register, updateManager, process.Id);
                }, timer, ref step);
                // Set by hand because this step does not go through RunStep.
                step = "publish initialized Dynamo engine";
                // Keep ModelState away from Started until Document/events and Python exist.
                Invoke(setter, setter.IsStatic ? null : DynamoRevit.RevitDynamoModel, uiless);

                // The model object itself is stored so PrepareForExecution can later check that
                // Dynamo still holds this same instance.
                AppDomain.CurrentDomain.SetData(PendingModelKey, DynamoRevit.RevitDynamoModel);
                Logger.Write(
                    $"Dynamo engine preheat completed. Duration: {timer.ElapsedMilliseconds} ms; " +
                    $"state: {GetState()}; active document: {application.ActiveUIDocument != null}; " +
                    $"workspace nodes: {DynamoRevit.RevitDynamoModel.CurrentWorkspace?.Nodes.Count() ?? 0}. " +
                    "Document post-initialization deferred; native document events remain registered; no graph was opened or executed.",
                    LogLevel.Info);
            }
            catch (Exception ex)
            {
                // Cleanup shuts down and resets the state only for an owned model, then restores
                // the command field and clears the pending key.
                try
                {
                    if (ownsModel)
                    {
                        // Undo the partial startup and restore the NotStarted state
                        // so normal invocation starts cleanly.
                        DynamoRevit.RevitDynamoModel.ShutDown(false);
                        Invoke(setter, setter.IsStatic ? null : DynamoRevit.RevitDynamoModel, notStarted);
                        DynamoRevit.RevitDynamoModel = null;
                    }

                    commandField.SetValue(null, previousCommand);
                    AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                }
                catch (Exception cleanupEx)
                {
                    // If cleanup also fails, the original failure and the cleanup failure are
                    // raised together.
                    throw new AggregateException(
                        "Dynamo preheat failed and its startup state could not be fully restored.",
                        ex, cleanupEx);
                }
                // Otherwise the original exception is rethrown with its stack intact, and Python
                // preheat is never reached.
                throw;
            }

            // Python failures are only counted; they do not undo the engine already published
            // above.
            var pythonUnprepared = PreheatPython(timer);

            Logger.Write(
                $"Dynamo preheat completed. Duration: {timer.ElapsedMilliseconds} ms; " +
                $"Python engines not fully prepared: {pythonUnprepared}; " +
                $"active document: {application.ActiveUIDocument != null}; no graph was opened or executed.",
                pythonUnprepared == 0 ? LogLevel.Info : LogLevel.Warning);
        }

        // Python initialization runs after Dynamo's process-path setup, as the last step.
        private static int PreheatPython(Stopwatch timer)
        {
            // Counts evaluators that were installed but could not be fully prepared; absent
            // evaluators are not counted.
            int unprepared = 0;
            var dynamoCorePath = DynamoRevitApp.DynamoCorePath;
            // Each entry holds the assembly path relative to the Dynamo core folder, the evaluator
            // type name, its static evaluation method and a display name used in steps and logs.
            var evaluators = new[]
            {
                ("DSCPython.dll", "DSCPython.CPythonEvaluator", "EvaluatePythonScript", "CPython3"),
                ("DSIronPython.dll", "DSIronPython.IronPythonEvaluator", "EvaluateIronPythonScript", "IronPython2"),
                (Path.Combine("Built-In packages", "packages", "PythonNet3Engine", "extra", "DSPythonNet3.dll"),
                 "DSPythonNet3.DSPythonNet3Evaluator", "EvaluatePythonScript", "PythonNet3")
            };

            foreach (var (relativePath, typeName, methodName, name) in evaluators)
            {
                var path = Path.Combine(dynamoCorePath, relativePath);
                // An evaluator whose assembly is not installed is skipped silently.
                if (!File.Exists(path)) continue;

                var step = "acquire shared Python initialization lock";
                try
                {
                    // Another Revit process may be initializing the same Python runtime concurrently.
                    using var sha = SHA256.Create();
                    // The upper-cased local application data path is hashed with SHA-256 and
                    // written as hex without dashes, giving a 64-character suffix. Processes using
                    // the same folder, whatever its letter case, therefore share one lock name.
                    var roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                        .ToUpperInvariant();
                    var suffix = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(roaming)))
                        .Replace("-", "");
                    // The Global prefix puts the mutex in the machine-wide namespace, so Revit
                    // processes in different sessions contend for it too.
                    var lockName = $@"Global\Telretia.DynamoPythonPreheat.{suffix}";
                    using var mutex = new Mutex(false, lockName);
                    var owns = false;
                    try
                    {
                        try
                        {
                            // Waits at most 10 seconds; on timeout the throw below counts this
                            // evaluator as unprepared and the loop moves on to the next.
                            owns = mutex.WaitOne(TimeSpan.FromSeconds(10));
                        }
                        catch (AbandonedMutexException)
                        {
                            // A previous process ended while holding the lock; this process now owns it.
                            owns = true;
                            Logger.Write("Dynamo Python preheat recovered an abandoned initialization lock.", LogLevel.Warning);
                        }
                        if (!owns)
                        {
                            throw new TimeoutException("Another Revit process is still preparing a shared Python runtime.");
                        }

                        PreheatPythonEngine(path, typeName, methodName, name, timer, ref step);
                    }
                    finally
                    {
                        // Released only when acquired, since releasing a mutex this thread does
                        // not own throws.
                        if (owns) mutex.ReleaseMutex();
                    }
                }
                catch (Exception ex)
                {
                    // One evaluator's failure does not stop the others; step names where this one
                    // stopped.
                    unprepared++;
                    Logger.Write(
                        $"Dynamo {name} preheat failed at '{step}'. The prepared Dynamo engine is retained; Python will initialize on demand.",
                        LogLevel.Warning);
                    Logger.Write(ex, LogLevel.Error);
                }
            }

            return unprepared;
        }

        private static void PreheatPythonEngine(
            string path,
            string typeName,
            string methodName,
            string name,
            Stopwatch timer,
            ref string step)
        {
            // Load the evaluator assembly and resolve its static evaluation method.
            MethodInfo evaluate = null;
            // evaluate is assigned inside this step's lambda; if this step throws, the later steps
            // never run, so none of them sees a null method.
            RunStep("load " + name + " evaluator", () =>
            {
                var assembly = Assembly.LoadFrom(path);
                // throwOnError makes a missing type throw here instead of returning null.
                var type = assembly.GetType(typeName, throwOnError: true);
                evaluate = type.GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    [typeof(string), typeof(IList), typeof(IList)],
                    null)
                    ?? throw new MissingMethodException(type.FullName, methodName);
                Logger.Write($"Dynamo {name} preheat evaluator loaded. Version: {assembly.GetName().Version}.", LogLevel.Debug);
            }, timer, ref step);

            // An empty evaluation initializes the runtime.
            RunStep("initialize " + name + " runtime", () => EvaluatePython(evaluate, string.Empty), timer, ref step);
            // The imports run as separate evaluations in a fixed order, so a failure is logged
            // under the step that caused it; each snippet imports clr itself.
            RunStep("import " + name + " CLR and System", () => EvaluatePython(
                evaluate,
                "import sys\nimport clr\nimport System\nfrom System import Enum\nfrom System.Collections.Generic import List"), timer, ref step);
            RunStep("import " + name + " DesignScript geometry", () => EvaluatePython(
                evaluate,
                "import clr\nclr.AddReference('ProtoGeometry')\nfrom Autodesk.DesignScript.Geometry import *"), timer, ref step);
            RunStep("import " + name + " Revit API", () => EvaluatePython(
                evaluate,
                "import clr\nclr.AddReference('RevitAPI')\nclr.AddReference('RevitAPIUI')\nfrom Autodesk.Revit.DB import *\nimport Autodesk.Revit.UI"), timer, ref step);
            RunStep("import " + name + " Revit services and nodes", () => EvaluatePython(
                evaluate,
                "import clr\nclr.AddReference('RevitServices')\nfrom RevitServices.Persistence import DocumentManager\nfrom RevitServices.Transactions import TransactionManager\nclr.AddReference('RevitNodes')\nimport Revit\nclr.ImportExtensions(Revit.Elements)\nclr.ImportExtensions(Revit.GeometryConversion)"), timer, ref step);
        }

        private static void EvaluatePython(MethodInfo evaluate, string imports)
        {
            // The marker assignment is appended to every script, so an empty input runs only that
            // line; both argument lists are passed empty.
            var result = Invoke(
                evaluate,
                null,
                imports + "\nOUT = 'telretia-dynamo-preheat-ready'\n",
                new ArrayList(),
                new ArrayList());
            // Any result other than the exact marker, including null or a non-string, counts as
            // failure, so a script that stops before its last line is caught here.
            if (!string.Equals(result as string, "telretia-dynamo-preheat-ready", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Python preheat did not return the expected completion marker.");
            }
        }

        internal static void PrepareForExecution(UIApplication application)
        {
            // The pending model may sit under either key; both are read here and both are cleared
            // later.
            var pending = AppDomain.CurrentDomain.GetData(PendingModelKey)
                ?? AppDomain.CurrentDomain.GetData("telretia.DynamoVault.Preheat2023.PendingModel");
            if (pending == null) return;
            // If Dynamo now holds a different model, or none, the headless model is no longer in
            // use, so the keys are cleared and the deferred setup is skipped.
            if (!ReferenceEquals(pending, DynamoRevit.RevitDynamoModel))
            {
                AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                AppDomain.CurrentDomain.SetData("telretia.DynamoVault.Preheat2023.PendingModel", null);
                Logger.Write("Dynamo preheat model was replaced; normal Dynamo initialization is retained.", LogLevel.Info);
                return;
            }

            // A missing or invalid document throws before anything runs, leaving the pending keys
            // in place for a later call.
            if (application?.ActiveUIDocument?.Document == null || !application.ActiveUIDocument.Document.IsValidObject)
                throw new InvalidOperationException(i18n.GetString("DynamoVault.NoActiveDocument"));

            var timer = Stopwatch.StartNew();
            Logger.Write("Preparing deferred Dynamo document materials for graph execution.", LogLevel.Info);
            try
            {
                var modelType = pending.GetType();
                // Document manager setup runs before post-initialization; these are the two steps
                // PreheatCore checked for and deferred.
                var initialize = RequireInstanceMethod(modelType, "InitializeDocumentManager");
                var post = RequireInstanceMethod(modelType, "HandlePostInitialization");
                Invoke(initialize, pending);
                Invoke(post, pending);
                // The keys are cleared only after both calls succeed; on failure they stay set,
                // and the exception reaches the caller after logging.
                AppDomain.CurrentDomain.SetData(PendingModelKey, null);
                AppDomain.CurrentDomain.SetData("telretia.DynamoVault.Preheat2023.PendingModel", null);
                // Records the model and document just prepared so RequiresModelRestart can compare
                // against them.
                RecordExecutionContext(application);
                Logger.Write($"Deferred Dynamo document preparation completed in {timer.ElapsedMilliseconds} ms.", LogLevel.Info);
            }
            catch
            {
                Logger.Write("Deferred Dynamo document preparation failed; graph execution will not start.", LogLevel.Error);
                throw;
            }
        }

        /// <summary>
        /// Returns true only when the current model is the one RecordExecutionContext recorded and
        /// the active document is missing, invalid or different. Example: with recorded document A
        /// and active document B it returns true; with no record, or a record for another model, it
        /// returns false.
        /// </summary>
        internal static bool RequiresModelRestart(UIApplication application)
        {
            var model = DynamoRevit.RevitDynamoModel;
            if (model == null) return false;

            // WeakReference records do not keep the model or document alive; once a target is
            // collected, Target is null and the comparisons below treat it as no match.
            var priorModel = AppDomain.CurrentDomain.GetData(ContextModelKey) as WeakReference;
            var priorDocument = AppDomain.CurrentDomain.GetData(ContextDocumentKey) as WeakReference;
            // A model that was never recorded, such as one started by Dynamo itself or replaced
            // since, gives false here.
            if (!ReferenceEquals(priorModel?.Target, model))
            {
                return false;
            }

            var activeDocument = application?.ActiveUIDocument?.Document;
            // A null prior document target never equals a live active document, so a collected
            // record also asks for a restart.
            return activeDocument == null ||
                !activeDocument.IsValidObject ||
                !ReferenceEquals(priorDocument?.Target, activeDocument);
        }

        /// <summary>
        /// Needs a non-null active document; PrepareForExecution calls it only after checking for
        /// one.
        /// </summary>
        internal static void RecordExecutionContext(UIApplication application)
        {
            AppDomain.CurrentDomain.SetData(ContextModelKey, new WeakReference(DynamoRevit.RevitDynamoModel));
            AppDomain.CurrentDomain.SetData(ContextDocumentKey, new WeakReference(application.ActiveUIDocument.Document));
        }

        /// <summary>
        /// Looks up a non-public static method with exactly these parameter types and throws with
        /// the member name instead of returning null.
        /// </summary>
        private static MethodInfo RequireMethod(Type type, string name, params Type[] parameters) =>
            type.GetMethod(name, PrivateStatic, null, parameters, null)
            ?? throw new MissingMethodException(type.FullName, name);
        /// <summary>
        /// Looks up a non-public parameterless instance method and throws the same way when it is
        /// absent.
        /// </summary>
        private static MethodInfo RequireInstanceMethod(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?? throw new MissingMethodException(type.FullName, name);
        /// <summary>
        /// Returns null when neither property exists, which makes PreheatCore throw for set_State.
        /// </summary>
        private static PropertyInfo GetStateProperty()
        {
            // Prefer Dynamo's static ModelState; otherwise use the model's State.
            return typeof(DynamoRevit).GetProperty("ModelState", BindingFlags.Public | BindingFlags.Static)
                ?? typeof(Dynamo.Applications.Models.RevitDynamoModel)
                    .GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
        }
        /// <summary>
        /// Used only in log messages. A static property is read without an instance and an instance
        /// property needs the model; with no model, the text NotStarted is returned.
        /// </summary>
        private static object GetState()
        {
            var state = GetStateProperty();
            if (state?.GetMethod.IsStatic == true) return state.GetValue(null);
            if (DynamoRevit.RevitDynamoModel != null) return state?.GetValue(DynamoRevit.RevitDynamoModel);
            return "NotStarted";
        }
        /// <summary>
        /// step is set before the action runs, so an exception leaves it naming the failed step;
        /// the completion line is written only on success.
        /// </summary>
        private static void RunStep(string name, Action action, Stopwatch timer, ref string step)
        {
            step = name;
            var before = timer.ElapsedMilliseconds;
            Logger.Write("Dynamo preheat step started: " + name + ".", LogLevel.Debug);
            action();
            Logger.Write(
                $"Dynamo preheat step completed: {name}; duration: {timer.ElapsedMilliseconds - before} ms; total: {timer.ElapsedMilliseconds} ms.",
                LogLevel.Info);
        }

        /// <summary>
        /// Unwraps the exception thrown inside the reflected method and rethrows it with its
        /// original stack, so callers and logs see Dynamo's error rather than
        /// TargetInvocationException.
        /// </summary>
        private static object Invoke(MethodInfo method, object target, params object[] arguments)
        {
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                // Never reached; it only gives the catch block an ending the language accepts.
                throw;
            }
        }
    }
}
