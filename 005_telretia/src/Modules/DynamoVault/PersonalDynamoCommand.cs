/*
 * Runs a saved personal graph as a command against the active model. ExecuteTool refuses work
 * while anything is running, looks up the tool and checks the document, then either runs the tool
 * at once or opens an inputs window with the merged values. Run rechecks the stored tool and saves
 * changed input values. If the engine is busy it queues the run; otherwise it evaluates a
 * temporary copy of the graph with the inputs applied and reports watch results as the tool's
 * output setting says. ProcessPending drains the static queue one run at a time and CancelPending
 * empties it; both depend on the shared _running flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Notifications;

namespace telretia.Modules.DynamoVault
{
    public static class PersonalDynamoCommand
    {
        /// <summary>
        /// True only from the moment Run has written the temporary graph until its cleanup.
        /// ExecuteTool and Run refuse work while it is set, and ProcessPending waits on it.
        /// </summary>
        private static bool _running;
        /// <summary>
        /// ExecuteTool reads this as a second busy condition and refuses a new command while it is
        /// true.
        /// </summary>
        internal static bool InputsOpen { get; set; }
        /// <summary>
        /// First-in, first-out runs captured while the engine was busy. Each entry holds its own
        /// copies, so later changes by the caller cannot alter what runs.
        /// </summary>
        private static readonly Queue<PendingRun> PendingRuns = new Queue<PendingRun>();

        private sealed class PendingRun
        {
            internal PersonalTool Tool;
            internal string Graph;
            internal List<DynamoInputDescriptor> Values;
        }
        public static Result ExecuteTool(
            string id,
            ExternalCommandData data,
            ref string message,
            Autodesk.Revit.DB.ElementSet elements)
        {
            // A null guard means the runtime cannot accept an operation, so the command fails with
            // a localized message instead of a dialog.
            using(var guard=TelretiaRuntime.EnterOperation())
            {
                if(guard==null)
                {
                    message=i18n.GetString("DynamoVault.Tools.RuntimeUnavailable");
                    return Result.Failed;
                }
                try
                {
                    // A busy rejection reaches the catch below and appears as a warning dialog,
                    // because ShowFailure treats PersonalToolException as a warning.
                    if(_running||InputsOpen)
                    {
                        throw new PersonalToolException("DynamoVault.Tools.Busy");
                    }
                    // A fresh store read reflects the current saved state, and the first entry
                    // with a matching Id wins.
                    PersonalTool tool=new PersonalToolStore().Read().FirstOrDefault(x=>x.Id==id);
                    if(tool==null)
                    {
                        throw new PersonalToolException("DynamoVault.Tools.NotFound");
                    }
                    RequireActiveDocument(data.Application,tool);
                    string graph=new PersonalToolStore().Graph(tool);
                    // Validate yields the graph's input descriptors, and Merge overlays the tool's
                    // saved values onto them.
                    var inputs=PersonalToolGraph.Validate(graph);
                    // Tools whose graph has no inputs, or that opt out of the window, run straight
                    // away with their saved values.
                    if(inputs.Count==0||!tool.ShowInputWindow)
                    {
                        Run(
                            data.Application,
                            tool,
                            graph,
                            PersonalToolGraph.Merge(inputs,tool.Values));
                    }
                    else
                    {
                        ModelessWindowManager.Show(
                            ()=>new Windows.PersonalToolInputsWindow(
                                tool,
                                graph,
                                PersonalToolGraph.Merge(inputs,tool.Values)),
                            ModelessWindowCloseTrigger.AddinShutdown);
                    }
                    // Succeeded is also returned when the window opened or the run was queued;
                    // toasts or dialogs report the real outcome later.
                    return Result.Succeeded;
                }
                catch(Exception ex)
                {
                    ShowFailure(ex);
                    return Result.Failed;
                }
            }
        }
        /// <summary>
        /// expected is the tool as the caller saw it. Its Revision is compared with the stored one
        /// twice, once before saving values and once just before evaluation, so a tool edited in
        /// between ends in a Conflict error instead of running stale settings.
        /// </summary>
        internal static void Run(
            Autodesk.Revit.UI.UIApplication application,
            PersonalTool expected,
            string graph,
            List<DynamoInputDescriptor> values)
        {
            if(_running)
            {
                throw new PersonalToolException("DynamoVault.Tools.Busy");
            }
            RequireActiveDocument(application,expected);
            PersonalToolGraph.RequireValidValues(graph,values);
            DynamoInputContext.Prepare(application.ActiveUIDocument.Document,values);
            var store=new PersonalToolStore();
            PersonalTool current=
                store.Read().FirstOrDefault(x=>x.Id==expected.Id);
            if(current!=null&&!current.Enabled)
            {
                throw new PersonalToolException("DynamoVault.Tools.Disabled",current.Name);
            }
            // A missing stored tool gives a null revision here, which differs from any non-null
            // expected revision.
            if(current?.Revision!=expected.Revision)
            {
                throw new PersonalToolException("DynamoVault.Tools.Conflict",expected.Name);
            }
            // Values are compared by their JSON text, and only a real difference is saved. The
            // record returned by Save then becomes current, and the later revision check compares
            // against it.
            if(values.Count>0&&
                JsonConvert.SerializeObject(values)!=
                    JsonConvert.SerializeObject(current.Values))
            {
                var updated=PersonalToolStore.Copy(current);
                updated.Values=values;
                current=store.Save(updated,current);
            }
            // While the engine is busy nothing starts. The queue entry takes a copy of the tool
            // and a JSON round-trip copy of the values.
            if(DynamoVaultExecutionService.IsDynamoBusy)
            {
                PendingRuns.Enqueue(new PendingRun
                {
                    Tool=PersonalToolStore.Copy(current),
                    Graph=graph,
                    Values=JsonConvert.DeserializeObject<List<DynamoInputDescriptor>>(
                        JsonConvert.SerializeObject(values))
                });
                Logger.Write(
                    $"Personal Dynamo tool execution queued while Dynamo is evaluating. ToolId: {current.Id}; Pending: {PendingRuns.Count}.",
                    LogLevel.Info);
                ToastService.Show(
                    i18n.GetString("DynamoVault.Tools.Title"),
                    i18n.GetString("DynamoVault.Tools.Queued",current.Name));
                return;
            }
            // A fresh GUID name per run keeps temporary files apart. The file holds the graph with
            // the input values written into it.
            string temporary=Path.Combine(
                Path.GetTempPath(),
                "Telretia",
                "DynamoVault",
                Guid.NewGuid().ToString("N")+".dyn");
            TextFileHelper.WriteFileAtomically(
                temporary,
                Windows.DynamoVaultExternalEventHandler.ApplyInputsToDynJson(
                    graph,
                    values));
            // The flag is set only after the file exists, so failures in the steps above never
            // leave it stuck, and the finally below always clears it.
            _running=true;
            try
            {
                // Reread because the store may have changed after the values were saved or while
                // the run sat in the queue.
                PersonalTool executable=
                    store.Read().FirstOrDefault(x=>x.Id==current.Id);
                if(executable!=null&&!executable.Enabled)
                {
                    throw new PersonalToolException(
                        "DynamoVault.Tools.Disabled",
                        current.Name);
                }
                if(executable?.Revision!=current.Revision)
                {
                    throw new PersonalToolException(
                        "DynamoVault.Tools.Conflict",
                        current.Name);
                }
                RequireActiveDocument(application,current);
                Logger.Write(
                    $"Personal Dynamo tool execution started. ToolId: {current.Id}; Inputs: {values.Count}.",
                    LogLevel.Info);
                var report=new DynamoVaultExecutionService()
                    .RunPersonalTool(application,temporary);
                Logger.Write(
                    $"Personal Dynamo tool execution completed. ToolId: {current.Id}.",
                    LogLevel.Info);
                // With watch results, each result contributes its title and value on separate
                // lines, and results are joined by new lines. Without them, a localized completion
                // message is used.
                string summary=report.WatchResults.Count==0
                    ?i18n.GetString(
                        "DynamoVault.Tools.Completed",
                        current.Name)
                    :string.Join(
                        Environment.NewLine,
                        report.WatchResults.Select(x=>
                            x.Title+Environment.NewLine+x.Value));
                // A run without watch results always shows a toast. Otherwise WatchOutput chooses
                // a toast or a task dialog, and any other setting shows nothing.
                if(report.WatchResults.Count==0)
                {
                    ToastService.Show(
                        i18n.GetString("DynamoVault.Tools.Title"),
                        summary);
                }
                else if(current.WatchOutput==PersonalToolWatchOutput.Toast)
                {
                    ToastService.Show(
                        i18n.GetString(
                            "DynamoVault.WatchResults.Title"),
                        summary);
                }
                else if(current.WatchOutput==PersonalToolWatchOutput.TaskDialog)
                {
                    new global::telretia.Core.telretiaDialog(
                        i18n.GetString("DynamoVault.WatchResults.Title"),
                        "DynamoVault.PersonalTools.WatchResults",
                        TaskDialogIcon.TaskDialogIconNone)
                    {
                        MainInstruction=i18n.GetString(
                            "DynamoVault.WatchResults.Instruction",
                            current.Name),
                        MainContent=summary,
                        CommonButtons=TaskDialogCommonButtons.Close
                    }.ShowDialog();
                }
            }
            finally
            {
                // Cleanup failures are only logged, so they never replace the run's own outcome or
                // exception.
                _running=false;
                try
                {
                    TextFileHelper.DeleteFileAtomically(temporary);
                }
                catch(Exception cleanupException)
                {
                    Logger.Write(
                        "Personal Dynamo execution file cleanup failed.",
                        LogLevel.Warning);
                    Logger.Write(cleanupException,LogLevel.Warning);
                }
            }
        }
        /// <summary>
        /// Starts at most one queued run per call, and only when nothing is running and the engine
        /// is idle; callers must call it again to drain further entries.
        /// </summary>
        internal static void ProcessPending(
            Autodesk.Revit.UI.UIApplication application)
        {
            if(_running||PendingRuns.Count==0||
               DynamoVaultExecutionService.IsDynamoBusy)
            {
                return;
            }
            // The entry is dequeued before running, so a failing run is shown once and not
            // retried.
            PendingRun next=PendingRuns.Dequeue();
            try
            {
                Run(application,next.Tool,next.Graph,next.Values);
            }
            catch(Exception exception)
            {
                ShowFailure(exception);
            }
        }
        /// <summary>
        /// Drops every queued run without executing it; a count is logged only when something was
        /// dropped.
        /// </summary>
        internal static void CancelPending()
        {
            if(PendingRuns.Count>0)
            {
                Logger.Write(
                    $"Pending personal Dynamo tool executions cancelled during runtime shutdown. Count: {PendingRuns.Count}.",
                    LogLevel.Info);
            }
            PendingRuns.Clear();
        }
        /// <summary>
        /// Throws for a disabled tool, a missing or invalid active document, or a disallowed
        /// document kind. Family documents need Families, and all others need Projects.
        /// </summary>
        private static void RequireActiveDocument(
            Autodesk.Revit.UI.UIApplication application,
            PersonalTool tool)
        {
            if(!tool.Enabled)
            {
                throw new PersonalToolException(
                    "DynamoVault.Tools.Disabled",
                    tool.Name);
            }
            Autodesk.Revit.DB.Document document=
                application?.ActiveUIDocument?.Document;
            if(document==null||!document.IsValidObject)
            {
                throw new PersonalToolException(
                    "DynamoVault.NoActiveDocument");
            }
            if(document.IsFamilyDocument?!tool.Families:!tool.Projects)
            {
                throw new PersonalToolException(
                    "DynamoVault.Tools.UnavailableInDocument",
                    tool.Name);
            }
        }
        internal static void ShowFailure(
            Exception exception,string key=null)
        {
            // PersonalToolException is always a warning, and an execution problem is a warning
            // only when it flags itself so. Everything else is an error, which also picks the
            // dialog icon.
            bool warning=exception is PersonalToolException||
                ((exception as DynamoVaultExecutionProblemException)?.IsWarning??false);
            Logger.Write(
                "Personal Dynamo tool operation failed. Reason: "+
                    ((exception as PersonalToolException)?.Key??
                    "Execution or persistence failure"),
                warning?LogLevel.Warning:LogLevel.Error);
            // The validator logs data exceptions. Other exceptions get a full log entry, except
            // PersonalToolException, whose key was already logged above.
            if(DynamoGraphValidator.IsDataException(exception))
            {
                DynamoGraphValidator.LogDataFailure(
                    exception,
                    "Personal Dynamo tool operation");
            }
            else if(!(exception is PersonalToolException))
            {
                Logger.Write(exception,warning?LogLevel.Warning:LogLevel.Error);
            }
            // A given key overrides everything. Otherwise the two known exception types show their
            // own message, and any other exception shows generic localized text.
            string text=key==null
                ?(exception is PersonalToolException||
                  exception is DynamoVaultExecutionProblemException
                    ?exception.Message
                    :i18n.GetString("DynamoVault.Tools.Failed"))
                :i18n.GetString(key);
            new global::telretia.Core.telretiaDialog(
                i18n.GetString("DynamoVault.Tools.Title"),
                "Telretia.DynamoVault.PersonalTools.Failed",
                warning
                    ?TaskDialogIcon.TaskDialogIconWarning
                    :TaskDialogIcon.TaskDialogIconError)
            {
                MainContent=text,
                CommonButtons=TaskDialogCommonButtons.Ok
            }.ShowDialog();
        }
    }
}
