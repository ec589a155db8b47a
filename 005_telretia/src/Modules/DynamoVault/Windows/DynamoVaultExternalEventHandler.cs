/*
 * Carries out the window's requests inside Revit's API context. Each Request method records a
 * request kind and its arguments in fields. The later Execute call reads them, resolves the target
 * document, dispatches to one private handler, and always clears the fields and the busy flag
 * afterwards. Refresh, import, delete, input saving, running and exporting all load or write graph
 * records through the storage, import and execution services, and report back through the window.
 * Input values chosen in the window are checked against the record's stored input summary and then
 * written into the graph's JSON. That JSON goes into the stored record, an export file or a
 * temporary file handed to the execution service.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>
    /// Runs privileged Revit API work for the modeless DynamoVault window.
    /// The window remains modeless while every document-changing request is
    /// marshalled through Revit's API context by this external event handler.
    /// </summary>
    internal sealed class DynamoVaultExternalEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// The window supplies the request context (its origin document and confirmation callbacks)
        /// and receives every status, dialog and list update.
        /// </summary>
        private readonly DynamoVaultWindow _window;
        private readonly DynamoVaultStorageService _storageService = new DynamoVaultStorageService();
        private readonly DynamoVaultImportService _importService = new DynamoVaultImportService();
        private readonly DynamoVaultExecutionService _executionService = new DynamoVaultExecutionService();

        /// <summary>
        /// These request fields form a single pending slot: a Request call overwrites whatever an
        /// earlier call left, and Execute resets them all in its finally block. Each Request call
        /// must therefore come before the Execute that should act on it.
        /// </summary>
        private DynamoVaultWindowRequest _request;
        private string _filePath;
        private string _exportFilePath;
        private ElementId _storageId;
        /// <summary>
        /// Starts as an empty list and is reset to one after every request, so handlers can read
        /// Count and enumerate it without a null check.
        /// </summary>
        private List<DynamoInputDescriptor> _inputs =
            new List<DynamoInputDescriptor>();

        internal DynamoVaultExternalEventHandler(DynamoVaultWindow window)
        {
            _window = window;
        }

        public string GetName()
        {
            return "DynamoVault modeless window handler";
        }

        public void Execute(UIApplication app)
        {
            // When no operation can be entered, the handler returns before the try block, so this
            // call neither dispatches nor clears the pending request.
            using (IDisposable operation = TelretiaRuntime.EnterOperation())
            {
                if (operation == null) return;

                try
                {
                    // Without an active UI document the request is abandoned with an error dialog;
                    // the finally block still clears it.
                    if (app.ActiveUIDocument == null)
                    {
                        _window.ShowError(
                            "DynamoVault.NoActiveDocument",
                            i18n.GetString("DynamoVault.NoActiveDocument"));
                        return;
                    }

                    // The request name is passed to the resolver only as text. A null result is
                    // reported with the document-changed status, and no handler runs.
                    Document document =
                        DocumentOrigin.GetActive(
                            app,
                            _window.OriginDocument,
                            string.Format(
                                "DynamoVault request '{0}'",
                                _request));
                    if (document == null)
                    {
                        _window.SetStatus(
                            i18n.GetString(
                                "DynamoVault.Window.DocumentChanged"));
                        return;
                    }

                    // Requests outside these six cases, including None, do nothing except the
                    // reset in finally.
                    switch (_request)
                    {
                        case DynamoVaultWindowRequest.Refresh:
                            Refresh(document);
                            break;

                        case DynamoVaultWindowRequest.Import:
                            Import(document, app.Application.Username);
                            break;

                        case DynamoVaultWindowRequest.Delete:
                            Delete(document);
                            break;

                        case DynamoVaultWindowRequest.SaveInputs:
                            SaveInputs(document);
                            break;

                        case DynamoVaultWindowRequest.Run:
                            Run(app, document);
                            break;

                        case DynamoVaultWindowRequest.Export:
                            Export(document);
                            break;
                    }
                }
                catch (PersonalToolException ex)
                {
                    // Rejected input is treated as a warning, not a failure: the key is logged and
                    // the exception message is shown only as status text, with no dialog.
                    Logger.Write(
                        "DynamoVault input request rejected. Reason: " +
                            ex.Key,
                        LogLevel.Warning);
                    _window.SetStatus(ex.Message);
                }
                catch (DynamoVaultExecutionProblemException ex)
                {
                    // Execution problems carry their own severity and details, so they map
                    // directly to a warning or an error dialog and are not logged in this catch.
                    if (ex.IsWarning)
                    {
                        _window.ShowWarning(
                            "DynamoVault.Window.OperationWarningTitle",
                            "DynamoVault.Window.OperationWarningContent",
                            ex.Details);
                    }
                    else
                    {
                        _window.ShowError(
                            "DynamoVault.Window.OperationFailedTitle",
                            "DynamoVault.Window.OperationFailedContent",
                            ex.Details);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception first gets a line naming the request, then either the
                    // validator's data-failure log or the full exception log.
                    Logger.Write(
                        string.Format(
                            "DynamoVault request failed. Request: {0}.",
                            _request),
                        LogLevel.Error);

                    if (DynamoGraphValidator.IsDataException(ex))
                        DynamoGraphValidator.LogDataFailure(
                            ex,
                            "DynamoVault request");
                    else
                        Logger.Write(ex, LogLevel.Error);

                    // Data exceptions and the InvalidDataException thrown by RequireCompleteInputs
                    // get a fixed input-data message without exception text; everything else shows
                    // its message as dialog details.
                    if (DynamoGraphValidator.IsDataException(ex) ||
                        ex is InvalidDataException)
                    {
                        _window.ShowError(
                            "DynamoVault.Window.OperationFailedTitle",
                            i18n.GetString("DynamoVault.Window.InputDataFailed"));
                    }
                    else
                    {
                        _window.ShowError(
                            "DynamoVault.Window.OperationFailedTitle",
                            "DynamoVault.Window.OperationFailedContent",
                            ex.Message);
                    }
                }
                finally
                {
                    // Runs on every path once the try has started, including early returns. A
                    // failed or rejected request therefore never carries its storage ID, paths or
                    // inputs into the next one, and the window always leaves its busy state.
                    _request = DynamoVaultWindowRequest.None;
                    _filePath = null;
                    _exportFilePath = null;
                    _storageId = null;
                    _inputs =
                        new List<DynamoInputDescriptor>();
                    _window.SetBusy(false);
                }
            }
        }

        /// <summary>
        /// Only the request kind is set; the other fields still hold their reset values unless an
        /// earlier Request call has not yet been executed.
        /// </summary>
        internal void RequestRefresh()
        {
            _request = DynamoVaultWindowRequest.Refresh;
        }

        internal void RequestImport(string filePath)
        {
            _request = DynamoVaultWindowRequest.Import;
            _filePath = filePath;
        }

        internal void RequestExport(
            ElementId storageId,
            string filePath,
            List<DynamoInputDescriptor> inputs)
        {
            _request = DynamoVaultWindowRequest.Export;
            _storageId = storageId;
            _exportFilePath = filePath;
            // A null input list is replaced with an empty one so later Count checks and
            // serialization never see null.
            _inputs = inputs ??
                new List<DynamoInputDescriptor>();
        }

        internal void RequestDelete(ElementId storageId)
        {
            _request = DynamoVaultWindowRequest.Delete;
            _storageId = storageId;
        }

        internal void RequestSaveInputs(
            ElementId storageId,
            List<DynamoInputDescriptor> inputs)
        {
            _request = DynamoVaultWindowRequest.SaveInputs;
            _storageId = storageId;
            _inputs = inputs ??
                new List<DynamoInputDescriptor>();
        }

        internal void RequestRun(
            ElementId storageId,
            List<DynamoInputDescriptor> inputs)
        {
            _request = DynamoVaultWindowRequest.Run;
            _storageId = storageId;
            _inputs = inputs ??
                new List<DynamoInputDescriptor>();
        }

        /// <summary>
        /// The optional ID is passed to the window so an import can select the graph it just
        /// stored; the delete and save refreshes pass none.
        /// </summary>
        private void Refresh(
            Document document,
            ElementId storageIdToSelect = null)
        {
            IReadOnlyList<DynamoVaultExistingGraph> graphs =
                _storageService.List(document);
            _window.SetGraphs(
                document.Title,
                graphs,
                storageIdToSelect);
            Logger.Write(
                string.Format(
                    "DynamoVault window refreshed. Graphs: {0}",
                    graphs.Count),
                LogLevel.Info);
        }

        private void Import(Document document, string importedBy)
        {
            // The window's ConfirmReplace and ConfirmPythonImport are handed over as callbacks, so
            // the import service can ask the user questions while still inside the API context.
            DynamoVaultImportResult result =
                _importService.ImportFromFile(
                    document,
                    _filePath,
                    importedBy,
                    _window.ConfirmReplace,
                    _window.ConfirmPythonImport);

            // The result is shown for every status, but the list is refreshed only after an actual
            // import, with the new storage ID selected.
            _window.ShowImportResult(result);
            if (result.Status == DynamoVaultImportStatus.Imported)
            {
                Refresh(document, result.StorageId);
            }
        }

        private void Export(Document document)
        {
            // Checked before anything is loaded, so an empty path fails at once through the
            // generic catch with this message.
            if (string.IsNullOrWhiteSpace(_exportFilePath))
                throw new InvalidOperationException(
                    "DynamoVault export file path is empty.");

            DynamoVaultGraphRecord record =
                _storageService.Load(document, _storageId);

            // A missing record is reported in a dialog and ends the export without writing a file.
            if (record == null)
            {
                _window.ShowError(
                    "DynamoVault.Window.GraphNotFoundTitle",
                    i18n.GetString("DynamoVault.Window.GraphNotFoundContent"));
                return;
            }

            // Export goes ahead only when the window's inputs match the stored summary node for
            // node in kind and editability.
            RequireCompleteInputs(record);

            // The exported file carries the window's current values rather than the saved ones;
            // nothing in the model changes.
            string dynJson = ApplyInputsToDynJson(
                record.DynJson,
                _inputs);

            // For a bare file name, GetDirectoryName returns an empty string, so directory
            // creation is skipped and the path is used relative to the current directory.
            string directoryPath = Path.GetDirectoryName(_exportFilePath);
            if (!string.IsNullOrWhiteSpace(directoryPath)
                && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            TextFileHelper.WriteFileAtomically(
                _exportFilePath,
                dynJson,
                System.Text.Encoding.UTF8,
                true);

            Logger.Write(
                "DynamoVault graph exported. RecordId: " +
                    record.RecordId +
                    "; GraphName: " +
                    record.Name +
                    "; Path: " +
                    _exportFilePath,
                LogLevel.Info);
            _window.SetStatus(
                i18n.GetString(
                    "DynamoVault.Window.StatusGraphExported",
                    record.Name ?? string.Empty));
        }

        private void Delete(Document document)
        {
            // Deletion gets its own transaction. A failed start or commit throws, and the
            // exception surfaces through the generic catch without the success log or refresh
            // below.
            using (Transaction transaction =
                new Transaction(
                    document,
                    i18n.GetString(
                        "DynamoVault.Window.DeleteTransactionName")))
            {
                if (transaction.Start() !=
                    TransactionStatus.Started)
                {
                    throw new InvalidOperationException(
                        "DynamoVault deletion transaction could not be started.");
                }

                _storageService.Delete(document, _storageId);

                if (transaction.Commit() !=
                    TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        "DynamoVault deletion transaction was not committed.");
                }
            }

            // Logged only after a successful commit; the list is then reloaded with no graph
            // selected.
            Logger.Write(
                string.Format(
                    "DynamoVault deletion committed. ElementId: {0}",
                    _storageId.ToLongValue()),
                LogLevel.Info);
            Refresh(document);
        }

        private void SaveInputs(Document document)
        {
            // Order matters: the record is saved first, and only when that completes is the list
            // reloaded and the status set. Any exception from the save skips both.
            SaveInputsCore(document);
            Refresh(document);
            _window.SetStatus(
                i18n.GetString(
                    "DynamoVault.Window.StatusInputsSaved"));
        }

        private void Run(UIApplication uiApplication, Document document)
        {
            // A run reads the stored graph but executes the window's current values, so unsaved
            // edits take effect without being written to the model.
            DynamoVaultGraphRecord record =
                _storageService.Load(document, _storageId);
            if (record == null)
            {
                _window.ShowError(
                    "DynamoVault.Window.GraphNotFoundTitle",
                    i18n.GetString("DynamoVault.Window.GraphNotFoundContent"));
                return;
            }

            // Validation comes first, so neither the input context nor a temporary file is
            // prepared for a mismatched input list.
            RequireCompleteInputs(record);
            DynamoInputContext.Prepare(document, _inputs);
            // Each run writes a new file, and its path is what the execution service receives to
            // run the graph.
            string temporaryGraphPath =
                WriteTemporaryGraphFile(record, _inputs);

            Logger.Write(
                string.Format(
                    "DynamoVault execution requested with current window inputs. RecordId: {0}; GraphName: {1}; Inputs: {2}; Path: {3}",
                    record.RecordId,
                    record.Name,
                    _inputs.Count,
                    temporaryGraphPath),
                LogLevel.Info);

            DynamoVaultExecutionReport report =
                _executionService.Run(
                    uiApplication,
                    temporaryGraphPath);

            // With no watch results the method ends silently. Otherwise the results are logged and
            // shown under the graph's name, or under an empty title when the graph has none.
            if (report.WatchResults.Count == 0) return;

            Logger.Write(
                string.Format(
                    "DynamoVault watch results ready. RecordId: {0}; Count: {1}",
                    record.RecordId,
                    report.WatchResults.Count),
                LogLevel.Info);
            _window.ShowWatchResults(
                record.Name ?? string.Empty,
                report.WatchResults);
        }

        /// <summary>
        /// The file goes under the system temp folder in Telretia\DynamoVault, which is created if
        /// missing. It is named by a fresh GUID in N format: 32 hexadecimal digits without hyphens.
        /// </summary>
        private static string WriteTemporaryGraphFile(
            DynamoVaultGraphRecord record,
            IReadOnlyList<DynamoInputDescriptor> inputs)
        {
            string temporaryDirectory = Path.Combine(
                Path.GetTempPath(),
                "Telretia",
                "DynamoVault");
            Directory.CreateDirectory(temporaryDirectory);

            string path = Path.Combine(
                temporaryDirectory,
                string.Format("{0:N}.dyn", Guid.NewGuid()));
            string dynJson = ApplyInputsToDynJson(record.DynJson, inputs);
            // UTF8Encoding(false, true) writes no byte order mark and throws on invalid surrogate
            // characters instead of replacing them.
            TextFileHelper.WriteFileAtomically(
                path,
                dynJson,
                new System.Text.UTF8Encoding(false, true),
                false);
            Logger.Write(
                "Temporary Dynamo graph written. Path: " + path,
                LogLevel.Debug);
            return path;
        }

        /// <summary>
        /// With blank JSON, a null list or no inputs, the text is returned unparsed (null becomes
        /// an empty string). Otherwise it is parsed, rewritten in place and returned as compact
        /// JSON without indentation, so the original formatting is lost.
        /// </summary>
        internal static string ApplyInputsToDynJson(
            string dynJson,
            IReadOnlyList<DynamoInputDescriptor> inputs)
        {
            if (string.IsNullOrWhiteSpace(dynJson) ||
                inputs == null ||
                inputs.Count == 0)
            {
                return dynJson ?? string.Empty;
            }

            JObject document = JObject.Parse(dynJson);
            // Inputs without a node ID are dropped, and IDs are matched case-insensitively. When
            // two descriptors share an ID, for example "a1" and "A1", only the first in list order
            // is applied.
            Dictionary<string, DynamoInputDescriptor> inputsByNodeId =
                inputs
                    .Where(input =>
                        !string.IsNullOrWhiteSpace(input.NodeId))
                    .GroupBy(input => input.NodeId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        x => x.Key,
                        x => x.First(),
                        StringComparer.OrdinalIgnoreCase);
            // Both the root Inputs array and the matching entries in Nodes are updated; a missing
            // or non-array section is skipped.
            ApplyInputsToRootInputs(document["Inputs"] as JArray, inputsByNodeId);
            ApplyInputsToNodes(document["Nodes"] as JArray, inputsByNodeId);
            Logger.Write(
                string.Format(
                    "DynamoVault dyn JSON prepared with {0} input value(s).",
                    inputsByNodeId.Count),
                LogLevel.Debug);

            return document.ToString(Formatting.None);
        }

        /// <summary>
        /// Each root entry whose Id is in the map gets its Value from DynamoInputValues.GraphValue,
        /// and selection kinds also get the descriptor's SelectedIndex. Entries without an Id, or
        /// with an unmatched one, stay unchanged.
        /// </summary>
        private static void ApplyInputsToRootInputs(
            JArray rootInputs,
            Dictionary<string, DynamoInputDescriptor> inputsByNodeId)
        {
            if (rootInputs == null) return;
            foreach (JObject item in rootInputs.OfType<JObject>())
            {
                string id = item.Value<string>("Id");
                DynamoInputDescriptor input;
                if (string.IsNullOrWhiteSpace(id) ||
                    !inputsByNodeId.TryGetValue(id, out input)) continue;
                item["Value"] = DynamoInputValues.GraphValue(input);
                if (DynamoInputValues.IsSelection(input.Kind))
                    item["SelectedIndex"] = input.SelectedIndex;
            }
        }

        /// <summary>
        /// Selection nodes are handed to DynamoInputValues.ApplySelection. Any other matched node
        /// must already have an InputValue property, because this method only replaces that
        /// property and never adds it.
        /// </summary>
        private static void ApplyInputsToNodes(
            JArray nodes,
            Dictionary<string, DynamoInputDescriptor> inputsByNodeId)
        {
            if (nodes == null) return;
            int unsupportedNodeCount = 0;
            var unsupportedNodeIds = new System.Collections.Generic.List<string>();

            foreach (JObject node in nodes.OfType<JObject>())
            {
                string nodeId = node.Value<string>("Id");
                DynamoInputDescriptor input;
                if (string.IsNullOrWhiteSpace(nodeId) ||
                    !inputsByNodeId.TryGetValue(nodeId, out input))
                {
                    continue;
                }
                if (DynamoInputValues.IsSelection(input.Kind))
                {
                    DynamoInputValues.ApplySelection(node, input);
                    continue;
                }

                if (node.Property("InputValue") == null)
                {
                    // Every node without InputValue is counted, but at most eight of their IDs are
                    // kept. For example, twelve such nodes log a count of 12 with the first eight
                    // IDs.
                    unsupportedNodeCount++;
                    if (unsupportedNodeIds.Count < 8) unsupportedNodeIds.Add(nodeId);
                    continue;
                }

                node["InputValue"] = CreateInputValue(input, node);

                Logger.Write(
                    string.Format(
                        "DynamoVault input applied to Dynamo node. NodeId: {0}; Kind: {1}",
                        nodeId,
                        input.Kind),
                    LogLevel.Debug);
            }

            // A single summary warning is logged after the loop instead of one line per skipped
            // node; the root Inputs entry for such a node may already have been updated.
            if (unsupportedNodeCount > 0)
            {
                Logger.Write(
                    string.Format(
                        "DynamoVault input values were not applied to {0} node(s) because InputValue is unavailable. ",
                        unsupportedNodeCount) +
                    "First affected node IDs: " + string.Join(", ", unsupportedNodeIds) + ".",
                    LogLevel.Warning);
            }
        }

        /// <summary>
        /// Builds the JSON value for a node's InputValue from the descriptor's text. The node's own
        /// NumberType decides between an integer and a floating value.
        /// </summary>
        private static JToken CreateInputValue(
            DynamoInputDescriptor input,
            JObject node)
        {
            string rawValue = input.Value ?? string.Empty;

            switch (input.Kind)
            {
                case DynamoInputKind.Number:
                    string numberType =
                        node.Value<string>("NumberType") ?? string.Empty;

                    // An Integer node takes a long when the text parses as one: "42" becomes 42,
                    // while "4.5" fails the integer parse and falls through to the floating parse
                    // as 4.5.
                    if (numberType.Equals(
                            "Integer",
                            StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(
                            rawValue,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out long integerValue))
                    {
                        return new JValue(integerValue);
                    }

                    // Parsing uses the invariant culture with NumberStyles.Float, so "1.5" becomes
                    // 1.5, but "1,5" or any thousands separator fails and is kept as a string.
                    if (!double.TryParse(
                            rawValue,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double floatingValue))
                    {
                        // Preserve the validated text and let Dynamo surface its
                        // normal node-level conversion error.
                        return new JValue(rawValue);
                    }

                    return new JValue(floatingValue);

                case DynamoInputKind.Boolean:
                    // bool.TryParse accepts only "true" or "false" in any letter case, with
                    // surrounding whitespace allowed; anything else, including an empty value,
                    // becomes false.
                    if (!bool.TryParse(rawValue, out bool boolValue))
                    {
                        return new JValue(false);
                    }

                    return new JValue(boolValue);

                // Kinds other than Number and Boolean keep their text unchanged as a string value.
                default:
                    return new JValue(rawValue);
            }
        }

        /// <summary>
        /// Compares the window's list with the record's stored input summary and throws
        /// InvalidDataException when they differ, which Execute reports as an input-data failure.
        /// </summary>
        private void RequireCompleteInputs(
            DynamoVaultGraphRecord record)
        {
            IReadOnlyList<DynamoInputDescriptor> stored =
                DynamoVaultWindow.DeserializeInputs(
                    record.InputSummaryJson,
                    false);
            // The window's list is serialized and read back through the same deserializer as the
            // stored summary, so both sides are compared after the same parsing.
            IReadOnlyList<DynamoInputDescriptor> supplied =
                DynamoVaultWindow.DeserializeInputs(
                    JsonConvert.SerializeObject(_inputs, Formatting.None),
                    true);
            // Stored IDs are keyed case-insensitively. A null ID, or duplicate IDs, in the stored
            // summary makes ToDictionary throw before the comparison, and that exception reaches
            // the generic catch.
            var expected = stored.ToDictionary(
                input => input.NodeId,
                StringComparer.OrdinalIgnoreCase);
            // The lists must have equal length, and every supplied node must exist in the stored
            // list with the same kind and editability; values are not compared. For example, three
            // stored and three supplied inputs where one supplied ID is unknown count as
            // incomplete.
            bool incomplete = supplied.Count != expected.Count ||
                supplied.Any(input =>
                {
                    DynamoInputDescriptor item;
                    return !expected.TryGetValue(input.NodeId, out item) ||
                        input.Kind != item.Kind ||
                        input.IsEditable != item.IsEditable;
                });
            if (incomplete)
            {
                throw new InvalidDataException(
                    "The Dynamo input list changed or is incomplete. Stored inputs were retained.");
            }
        }

        private void SaveInputsCore(Document document)
        {
            // Unlike in Run and Export, a missing record here is an exception, so it ends with the
            // generic failure dialog rather than the graph-not-found dialog.
            DynamoVaultGraphRecord record =
                _storageService.Load(document, _storageId);

            if (record == null)
                throw new InvalidOperationException(
                    "DynamoVault graph storage could not be loaded.");

            RequireCompleteInputs(record);
            // The record gets both the new summary JSON and a graph JSON with the values written
            // in, so the stored summary and the stored graph carry the same values.
            string inputSummaryJson =
                JsonConvert.SerializeObject(
                    _inputs,
                    Formatting.None);

            record.InputSummaryJson = inputSummaryJson;
            record.DynJson = ApplyInputsToDynJson(
                record.DynJson,
                _inputs);

            // The record is changed in memory before the transaction starts. A failed start or
            // commit throws, which skips the success log here and the refresh in SaveInputs.
            using (Transaction transaction =
                new Transaction(
                    document,
                    i18n.GetString(
                        "DynamoVault.Window.UpdateInputsTransactionName")))
            {
                if (transaction.Start() !=
                    TransactionStatus.Started)
                {
                    throw new InvalidOperationException(
                        "DynamoVault input save transaction could not be started.");
                }

                _storageService.Save(
                    document,
                    record,
                    _storageId);

                if (transaction.Commit() !=
                    TransactionStatus.Committed)
                {
                    throw new InvalidOperationException(
                        "DynamoVault input save transaction was not committed.");
                }
            }

            Logger.Write(
                string.Format(
                    "DynamoVault inputs saved. ElementId: {0}; Inputs: {1}",
                    _storageId.ToLongValue(),
                    _inputs.Count),
                LogLevel.Info);
        }

        private static void UpdateDynInputsArray(
            JArray inputsArray,
            Dictionary<string, DynamoInputDescriptor> inputsByNodeId)
        {
            if (inputsArray == null)
            {
                return;
            }

            foreach (JObject item in inputsArray.OfType<JObject>())
            {
                string id = item.Value<string>("Id");
                if (string.IsNullOrWhiteSpace(id) ||
                    !inputsByNodeId.TryGetValue(id, out DynamoInputDescriptor input))
                {
                    continue;
                }

                item["Value"] = CreateDynValue(input, item["Value"]);
            }
        }

        private static void UpdateDynNodesArray(
            JArray nodesArray,
            Dictionary<string, DynamoInputDescriptor> inputsByNodeId)
        {
            if (nodesArray == null)
            {
                return;
            }

            foreach (JObject node in nodesArray.OfType<JObject>())
            {
                string id = node.Value<string>("Id");
                if (string.IsNullOrWhiteSpace(id) ||
                    !inputsByNodeId.TryGetValue(id, out DynamoInputDescriptor input))
                {
                    continue;
                }

                if (node.Property("Value") == null)
                {
                    continue;
                }

                node["Value"] = CreateDynValue(input, node["Value"]);
            }
        }

        private static JToken CreateDynValue(
            DynamoInputDescriptor input,
            JToken existingValue)
        {
            string rawValue = input.Value ?? string.Empty;

            switch (input.Kind)
            {
                case DynamoInputKind.Number:
                    if (existingValue != null &&
                        existingValue.Type == JTokenType.Integer &&
                        long.TryParse(
                            rawValue,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out long integerValue))
                    {
                        return new JValue(integerValue);
                    }

                    if (!double.TryParse(
                            rawValue,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double floatingValue))
                    {
                        return new JValue(rawValue);
                    }

                    return new JValue(floatingValue);

                case DynamoInputKind.Boolean:
                    if (!bool.TryParse(
                            rawValue,
                            out bool boolValue))
                    {
                        return new JValue(false);
                    }

                    return new JValue(boolValue);

                default:
                    return new JValue(rawValue);
            }
        }
    }
}
