/*
 * Runs a stored Dynamo graph file inside Revit and turns the resulting workspace into a report of
 * watch values, node warnings and node errors. RunPersonalTool reuses a live Dynamo model with a
 * usable engine by handing the validated graph JSON to PersonalToolDynamoSession. It builds the
 * report from the workspace that session supplies. Without such a model it falls back to Run,
 * which starts Dynamo through the DynamoRevit command, opens the file and forces an evaluation.
 * Every path validates the file through ReadExecutionGraph and reports through GetWorkspaceReport.
 * Run and RunPersonalTool turn any warning or error into a DynamoVaultExecutionProblemException,
 * while RunWithReportJson returns the report as JSON instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using CoreNodeModels;
using Dynamo.Applications;
using Dynamo.Applications.Models;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core.Helper.Revit;

namespace telretia.Modules.DynamoVault
{
    /// <summary>
    /// Holds no state of its own; every run reads the shared DynamoRevit.RevitDynamoModel, so the
    /// outcome depends on whether a model is already alive.
    /// </summary>
    internal sealed class DynamoVaultExecutionService
    {
        /// <summary>
        /// Picks the execution path from the state of the shared model and always ends in
        /// RequireSuccessfulReport, so callers get either a clean report or an exception.
        /// </summary>
        internal DynamoVaultExecutionReport RunPersonalTool(
            UIApplication application,
            string path)
        {
            RevitDynamoModel currentModel = DynamoRevit.RevitDynamoModel;

            // A missing model, a missing engine controller or a disposed engine all mean the graph
            // cannot run in the live session, so the full command start in Run is used.
            if (currentModel?.EngineController == null || currentModel.EngineController.IsDisposed)
                return Run(application, path);

            // The graph is read and validated before preheating, so a missing or invalid file
            // fails without any Dynamo preparation work.
            string graphJson = ReadExecutionGraph(application, path);
            DynamoVaultPreheat.PrepareForExecution(application);

            // The callback receives the workspace from the session and passes the file path along,
            // so watch titles still come from the file's view data.
            return RequireSuccessfulReport(
                PersonalToolDynamoSession.Run(
                    application,
                    graphJson,
                    workspace => GetWorkspaceReport(workspace, path)));
        }

        /// <summary>
        /// True only when a live, undisposed engine exists and its scheduler reports pending tasks;
        /// with no model or a disposed engine it reports not busy.
        /// </summary>
        internal static bool IsDynamoBusy
        {
            get
            {
                RevitDynamoModel model = DynamoRevit.RevitDynamoModel;
                if (model?.EngineController == null || model.EngineController.IsDisposed)
                    return false;

                Dynamo.Scheduler.DynamoScheduler scheduler = model.Scheduler;
                return scheduler != null && scheduler.HasPendingTasks;
            }
        }

        public DynamoVaultExecutionReport Run(UIApplication uiApplication, string dynFilePath)
        {
            DynamoVaultExecutionReport report = RunCore(uiApplication, dynFilePath);
            return RequireSuccessfulReport(report);
        }

        /// <summary>
        /// Errors take precedence: a report with both errors and warnings throws with isWarning
        /// false and carries only the error text. A report that returns always has Succeeded set to
        /// true.
        /// </summary>
        private static DynamoVaultExecutionReport RequireSuccessfulReport(
            DynamoVaultExecutionReport report)
        {
            report.Succeeded = !report.HasErrors && !report.HasWarnings;

            if (report.HasErrors)
            {
                throw new DynamoVaultExecutionProblemException(
                    false,
                    string.Join(Environment.NewLine, report.Errors));
            }

            if (report.HasWarnings)
            {
                throw new DynamoVaultExecutionProblemException(
                    true,
                    string.Join(Environment.NewLine, report.Warnings));
            }

            return report;
        }

        /// <summary>
        /// Unlike Run, this never calls RequireSuccessfulReport, so warnings and errors stay in the
        /// JSON with Succeeded false. Any exception from validation, startup or evaluation becomes
        /// a report holding that single message.
        /// </summary>
        public string RunWithReportJson(UIApplication uiApplication, string dynFilePath)
        {
            DynamoVaultExecutionReport report;

            try
            {
                report = RunCore(uiApplication, dynFilePath);
            }
            catch (Exception exception)
            {
                // Data exceptions go to the validator's own failure logging; everything else goes
                // to the general logger at Error level.
                if (DynamoGraphValidator.IsDataException(exception))
                    DynamoGraphValidator.LogDataFailure(exception, "Dynamo graph execution");
                else
                    Core.Logger.Write(exception, Core.LogLevel.Error);
                report = new DynamoVaultExecutionReport { Succeeded = false };
                report.Errors.Add(exception.Message);
            }

            return JsonConvert.SerializeObject(report, Formatting.None);
        }

        /// <summary>
        /// Enforces the preconditions of every run: a non-null application, a valid active
        /// document, an existing file and content that passes DynamoGraphValidator. It returns the
        /// raw JSON text exactly as read.
        /// </summary>
        private static string ReadExecutionGraph(UIApplication uiApplication, string dynFilePath)
        {
            if (uiApplication == null)
                throw new ArgumentNullException(nameof(uiApplication));

            if (uiApplication.ActiveUIDocument?.Document == null ||
                !uiApplication.ActiveUIDocument.Document.IsValidObject)
            {
                throw new InvalidOperationException(Core.i18n.GetString("DynamoVault.NoActiveDocument"));
            }

            if (string.IsNullOrWhiteSpace(dynFilePath) || !File.Exists(dynFilePath))
                throw new FileNotFoundException("Dynamo graph file was not found.", dynFilePath);

            string dynJson = Core.Helper.TextFileHelper.ReadTextStrictly(dynFilePath);
            DynamoGraphValidationResult validationResult = new DynamoGraphValidator().Validate(dynJson);

            if (!validationResult.IsValid)
            {
                throw new PersonalToolException(
                    "DynamoVault.Tools.GraphInvalid",
                    string.Join(Environment.NewLine, validationResult.Errors));
            }

            return dynJson;
        }

        /// <summary>
        /// The order is fixed: validate, preheat, build journal data, start the DynamoRevit
        /// command, open the file, record the context, then ForceRun and read the workspace. The
        /// restart flag is taken after preheating, and the report is read only after evaluation
        /// finished.
        /// </summary>
        private DynamoVaultExecutionReport RunCore(UIApplication uiApplication, string dynFilePath)
        {
            // The returned JSON is not needed here because Dynamo opens the graph by path; the
            // call only enforces validation before anything starts.
            ReadExecutionGraph(uiApplication, dynFilePath);
            Core.Logger.Write("Starting Dynamo graph execution. Path: " + dynFilePath);

            Stopwatch totalTime = Stopwatch.StartNew();
            DynamoVaultPreheat.PrepareForExecution(uiApplication);
            Stopwatch startupTime = Stopwatch.StartNew();
            // Captured before the command runs, so the startup log can tell whether the command
            // kept the same model instance or created a new one.
            object previousModel = DynamoRevit.RevitDynamoModel;

            var commandData = new DynamoRevitCommandData
            {
                Application = uiApplication,
                JournalData = CreateJournalData(
                    dynFilePath,
                    DynamoVaultPreheat.RequiresModelRestart(uiApplication))
            };

            var dynamoRevit = new DynamoRevit();
            Result startupResult = dynamoRevit.ExecuteCommand(commandData);
            Core.Logger.Write(string.Format(
                CultureInfo.InvariantCulture,
                "Dynamo graph startup command returned. Duration: {0} ms; reused model: {1}; result: {2}.",
                startupTime.ElapsedMilliseconds,
                previousModel != null && ReferenceEquals(previousModel, DynamoRevit.RevitDynamoModel),
                startupResult));

            if (startupResult != Result.Succeeded)
            {
                Core.Logger.Write($"DynamoRevit command failed. Result: {startupResult}", Core.LogLevel.Error);
                throw new InvalidOperationException("DynamoRevit command did not start successfully.");
            }

            DynamoRevit.RevitDynamoModel.OpenFileFromPath(dynFilePath, true);

            if (DynamoRevit.RevitDynamoModel == null)
                throw new InvalidOperationException("Dynamo model was not initialized.");

            DynamoVaultPreheat.RecordExecutionContext(uiApplication);

            Core.Logger.Write("Dynamo graph evaluation started (ForceRun).");
            Stopwatch runTime = Stopwatch.StartNew();
            // runCompleted stays false if ForceRun throws, so the finally block logs a failure at
            // Error level with the elapsed time while the exception still propagates.
            bool runCompleted = false;
            try
            {
                DynamoRevit.RevitDynamoModel.ForceRun();
                runCompleted = true;
            }
            finally
            {
                Core.Logger.Write(string.Format(
                    CultureInfo.InvariantCulture,
                    "Dynamo graph evaluation {0} (ForceRun). Duration: {1} ms.",
                    runCompleted ? "completed" : "failed",
                    runTime.ElapsedMilliseconds),
                    runCompleted ? Core.LogLevel.Info : Core.LogLevel.Error);
            }

            Stopwatch postProcessingTime = Stopwatch.StartNew();
            DynamoVaultExecutionReport report = GetCurrentWorkspaceReport(dynFilePath);
            // Set here as well because RunWithReportJson returns this report directly without
            // passing it through RequireSuccessfulReport.
            report.Succeeded = !report.HasErrors && !report.HasWarnings;
            Core.Logger.Write(string.Format(
                CultureInfo.InvariantCulture,
                "Dynamo graph result preparation completed. Duration: {0} ms; total execution request: {1} ms.",
                postProcessingTime.ElapsedMilliseconds,
                totalTime.ElapsedMilliseconds));

            if (report.Succeeded)
            {
                Core.Logger.Write(
                    $"Dynamo graph execution finished without node problems. Watch results: {report.WatchResults.Count}");
            }
            else if (report.HasErrors)
            {
                Core.Logger.Write(
                    $"Dynamo graph execution finished with errors. Errors: {report.Errors.Count}; Warnings: {report.Warnings.Count}",
                    Core.LogLevel.Error);
            }
            else
            {
                Core.Logger.Write(
                    $"Dynamo graph execution finished with warnings. Warnings: {report.Warnings.Count}",
                    Core.LogLevel.Warning);
            }

            return report;
        }

        private static DynamoVaultExecutionReport GetCurrentWorkspaceReport(string dynFilePath)
        {
            return GetWorkspaceReport(DynamoRevit.RevitDynamoModel?.CurrentWorkspace, dynFilePath);
        }

        /// <summary>
        /// Makes one pass over the workspace nodes. Watch nodes add a watch result, and every node,
        /// watch or not, is checked for its state. Error and AstBuildBroken count as errors,
        /// Warning counts as a warning.
        /// </summary>
        private static DynamoVaultExecutionReport GetWorkspaceReport(
            WorkspaceModel workspace,
            string dynFilePath)
        {
            if (workspace == null) throw new InvalidOperationException("Dynamo workspace was not loaded.");

            Dictionary<string, string> nodeTitles = GetNodeTitles(dynFilePath);
            var report = new DynamoVaultExecutionReport();

            foreach (NodeModel node in workspace.Nodes)
            {
                if (node is Watch watchNode)
                {
                    // The "N" format gives 32 hex digits without hyphens, the same form
                    // NormalizeNodeId produces from the file. Lookups therefore match whatever
                    // GUID format the file used.
                    string nodeId = node.GUID.ToString("N");
                    string watchTitle = GetWatchTitle(node, nodeId, nodeTitles);
                    // A watch that has never run shows localized not-evaluated text instead of
                    // formatting whatever CachedValue holds.
                    string value = watchNode.HasRunOnce
                        ? FormatWatchValue(watchNode.CachedValue)
                        : Core.i18n.GetString("DynamoVault.WatchResults.NotEvaluated");

                    report.WatchResults.Add(new DynamoVaultWatchResult
                    {
                        NodeId = nodeId,
                        Title = watchTitle,
                        Value = value
                    });
                }

                if (node.State == ElementState.Error || node.State == ElementState.AstBuildBroken)
                    report.Errors.Add(GetNodeProblemText(node));
                else if (node.State == ElementState.Warning)
                    report.Warnings.Add(GetNodeProblemText(node));
            }

            // Sorts by title in the current culture ignoring case, then by node id, so watches
            // sharing a title still come out in a stable order.
            report.WatchResults.Sort((left, right) =>
            {
                int titleComparison = StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title);
                if (titleComparison != 0) return titleComparison;
                return StringComparer.OrdinalIgnoreCase.Compare(left.NodeId, right.NodeId);
            });

            return report;
        }

        /// <summary>
        /// Reads the file again and accepts NodeViews either under View.Dynamo or directly under
        /// View. The first non-blank name per normalized id wins. If neither array exists, the
        /// result is an empty dictionary and titles fall back to node names.
        /// </summary>
        private static Dictionary<string, string> GetNodeTitles(string dynFilePath)
        {
            var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JObject root = JObject.Parse(File.ReadAllText(dynFilePath));
            JArray nodeViews =
                root["View"]?["Dynamo"]?["NodeViews"] as JArray ??
                root["View"]?["NodeViews"] as JArray;

            if (nodeViews == null) return titles;

            foreach (JObject nodeView in nodeViews.OfType<JObject>())
            {
                // For example "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes
                // "3f2504e04f8911d39a0c0305e82c3301", the key form used by GetWorkspaceReport.
                string nodeId = NormalizeNodeId(nodeView.Value<string>("Id"));
                string name = nodeView.Value<string>("Name")?.Trim();

                if (!string.IsNullOrWhiteSpace(nodeId) &&
                    !string.IsNullOrWhiteSpace(name) &&
                    !titles.ContainsKey(nodeId))
                {
                    titles.Add(nodeId, name);
                }
            }

            return titles;
        }

        /// <summary>
        /// Title precedence is the name from the file's view data, then the node's own Name, then
        /// the localized untitled text.
        /// </summary>
        private static string GetWatchTitle(
            NodeModel node,
            string nodeId,
            IReadOnlyDictionary<string, string> nodeTitles)
        {
            if (nodeTitles.TryGetValue(nodeId, out string title) && !string.IsNullOrWhiteSpace(title))
                return title;

            if (!string.IsNullOrWhiteSpace(node.Name))
                return node.Name;

            return Core.i18n.GetString("DynamoVault.WatchResults.UntitledTitle");
        }

        /// <summary>
        /// Ids that are not GUIDs are only trimmed; a null id becomes an empty string, which
        /// GetNodeTitles then skips.
        /// </summary>
        private static string NormalizeNodeId(string nodeId)
        {
            if (Guid.TryParse(nodeId, out Guid parsedNodeId))
                return parsedNodeId.ToString("N");

            return nodeId?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Formats recursively. Strings are matched before IEnumerable, otherwise a string would be
        /// listed character by character. Dictionaries are matched before IEnumerable as well.
        /// Example: a list of 1 and a nested list of 2 and 3 gives the lines "[0] 1", "[1] [0] 2"
        /// and "    [1] 3".
        /// </summary>
        private static string FormatWatchValue(object value)
        {
            if (value == null)
                return Core.i18n.GetString("DynamoVault.WatchResults.NullValue");

            if (value is string text)
                return text;

            if (value is IDictionary dictionary)
            {
                var dictionaryLines = new List<string>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    string key = FormatWatchValue(entry.Key);
                    string dictionaryValue = IndentWatchValue(FormatWatchValue(entry.Value));
                    dictionaryLines.Add(key + ": " + dictionaryValue);
                }

                // An empty dictionary shows as "{}" and an empty sequence as "[]", so an empty
                // result never appears as a blank value.
                return dictionaryLines.Count == 0 ? "{}" : string.Join(Environment.NewLine, dictionaryLines);
            }

            if (value is IEnumerable enumerable)
            {
                var enumerableLines = new List<string>();
                int index = 0;
                foreach (object item in enumerable)
                {
                    enumerableLines.Add(string.Format(
                        CultureInfo.CurrentCulture,
                        "[{0}] {1}",
                        index,
                        IndentWatchValue(FormatWatchValue(item))));
                    index++;
                }

                return enumerableLines.Count == 0 ? "[]" : string.Join(Environment.NewLine, enumerableLines);
            }

            // Other values use the current culture, so 1.5 appears as "1,5" under a culture with a
            // decimal comma.
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        /// <summary>
        /// Adds four spaces after every line break, so a nested value's later lines sit under its
        /// parent entry while its first line stays beside the key or index.
        /// </summary>
        private static string IndentWatchValue(string value)
        {
            return value.Replace(Environment.NewLine, Environment.NewLine + "    ");
        }

        /// <summary>
        /// Values are bool.ToString() text such as "True" and "False". dynModelShutDown carries the
        /// restart decision that RunCore obtained from DynamoVaultPreheat.RequiresModelRestart.
        /// </summary>
        private static IDictionary<string, string> CreateJournalData(string dynFilePath, bool restartModel)
        {
            return new Dictionary<string, string>
            {
                { "dynShowUI", false.ToString() },
                { "dynAutomation", true.ToString() },
                { "dynPath", string.Empty },
                { "dynPathExecute", true.ToString() },
                { "dynForceManualRun", false.ToString() },
                { "dynModelShutDown", restartModel.ToString() },
                { "dynModelNodesInfo", false.ToString() }
            };
        }

        /// <summary>
        /// Collects only errors and warnings from the current workspace, with no watch results and
        /// no file titles.
        /// </summary>
        private static DynamoVaultExecutionReport GetCurrentWorkspaceReport()
        {
            WorkspaceModel workspace = DynamoRevit.RevitDynamoModel?.CurrentWorkspace;
            if (workspace == null) throw new InvalidOperationException("Dynamo workspace was not loaded.");

            var report = new DynamoVaultExecutionReport();

            foreach (NodeModel node in workspace.Nodes)
            {
                if (node.State == ElementState.Error || node.State == ElementState.AstBuildBroken)
                    report.Errors.Add(GetNodeProblemText(node));
                else if (node.State == ElementState.Warning)
                    report.Warnings.Add(GetNodeProblemText(node));
            }

            return report;
        }

        /// <summary>
        /// Uses the tooltip text, or the state name when there is none, and prefixes the node name
        /// when it has one. A node named "Code Block" in Warning with an empty tooltip gives "Code
        /// Block: Warning".
        /// </summary>
        private static string GetNodeProblemText(NodeModel node)
        {
            var messages = GetNodeProblemMessages(node).ToList();
            string message = messages.Any() ? string.Join(Environment.NewLine, messages) : node.State.ToString();

            return string.IsNullOrWhiteSpace(node.Name) ? message : $"{node.Name}: {message}";
        }

        /// <summary>
        /// The tooltip is the only message source; blank tooltip text yields an empty sequence.
        /// </summary>
        private static IEnumerable<string> GetNodeProblemMessages(NodeModel node)
        {
            string toolTipText = node.ToolTipText ?? string.Empty;
            return string.IsNullOrWhiteSpace(toolTipText)
                ? Enumerable.Empty<string>()
                : new[] { toolTipText };
        }
    }

    /// <summary>
    /// IsWarning lets callers tell a warnings-only failure from a failure with errors. Details
    /// mirrors Message, with null turned into an empty string.
    /// </summary>
    internal sealed class DynamoVaultExecutionProblemException : Exception
    {
        public DynamoVaultExecutionProblemException(bool isWarning, string details)
            : base(details ?? string.Empty)
        {
            IsWarning = isWarning;
            Details = details ?? string.Empty;
        }

        public bool IsWarning { get; }

        public string Details { get; }
    }

    /// <summary>
    /// HasWarnings and HasErrors are computed from the lists on each access. Succeeded is only ever
    /// set by callers. The lists are get-only and created per instance, so they serialize to empty
    /// arrays rather than null.
    /// </summary>
    internal sealed class DynamoVaultExecutionReport
    {
        public bool Succeeded { get; set; }

        public bool HasWarnings => Warnings.Any();

        public bool HasErrors => Errors.Any();

        public List<string> Warnings { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();

        public List<DynamoVaultWatchResult> WatchResults { get; } = new List<DynamoVaultWatchResult>();
    }

    /// <summary>
    /// Every property defaults to an empty string, so a serialized result never carries null
    /// fields.
    /// </summary>
    internal sealed class DynamoVaultWatchResult
    {
        public string NodeId { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
