/*
 * Evaluates a graph once in a throwaway Dynamo workspace with its own engine and a synchronous
 * scheduler, leaving the open Dynamo session as it was. Non-public scheduler members and the
 * geometry factory path are reached by reflection and looked up before anything changes, so a
 * missing member fails early. Shared singletons are saved and switched for the run, then restored
 * in the finally block: the document manager's current application and document, three material
 * ids and the home-workspace closing flag. Failures from evaluation and from every cleanup step
 * are collected and rethrown after cleanup, a single one as itself and several as an
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.UI;
using Dynamo.Applications;
using Dynamo.Applications.Models;
using Dynamo.Engine;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Dynamo.Scheduler;
using telretia.Core;
using RevitServices.Elements;
using RevitServices.Materials;
using RevitServices.Persistence;
using RevitServices.Transactions;

namespace telretia.Modules.DynamoVault
{
    internal static class PersonalToolDynamoSession
    {
        /// <summary>
        /// Start and stop do nothing, so the scheduler owns no thread and its tasks run on the
        /// caller's thread.
        /// </summary>
        private sealed class InlineSchedulerThread : ISchedulerThread
        {
            public void Initialize(IScheduler scheduler) { }
            public void Shutdown() { }
        }

        /// <summary>
        /// collect turns the evaluated workspace into the report. It runs only after a successful
        /// evaluation and after open transactions were force-closed, and its result is returned
        /// only when no cleanup step failed.
        /// </summary>
        internal static DynamoVaultExecutionReport Run(
            UIApplication application,
            string graph,
            Func<HomeWorkspaceModel,DynamoVaultExecutionReport> collect)
        {
            RevitDynamoModel dynamo=DynamoRevit.RevitDynamoModel
                ?? throw new InvalidOperationException(
                    "Dynamo is not initialized.");
            BindingFlags instance=BindingFlags.Instance|BindingFlags.NonPublic;
            ConstructorInfo schedulerConstructor=typeof(DynamoScheduler)
                .GetConstructor(
                    instance,
                    null,
                    new[] {
                        typeof(ISchedulerThread),
                        typeof(TaskProcessMode)
                    },
                    null)
                ?? throw new MissingMethodException(
                    typeof(DynamoScheduler).FullName,".ctor");
            MethodInfo schedulerShutdown=typeof(DynamoScheduler)
                .GetMethod("Shutdown",instance)
                ?? throw new MissingMethodException(
                    typeof(DynamoScheduler).FullName,"Shutdown");
            FieldInfo geometryFactoryPath=typeof(DynamoModel)
                .GetField("geometryFactoryPath",instance)
                ?? throw new MissingFieldException(
                    typeof(DynamoModel).FullName,"geometryFactoryPath");
            DocumentManager documents=DocumentManager.Instance;
            MaterialsManager materials=MaterialsManager.Instance;
            PropertyInfo[] materialProperties=new[] {
                "DynamoMaterialId",
                "DynamoErrorMaterialId",
                "DynamoGStyleId"
            }.Select(name=>
                typeof(MaterialsManager)
                    .GetProperty(name,
                        BindingFlags.Instance|BindingFlags.Public)
                ?? throw new MissingMemberException(
                    typeof(MaterialsManager).FullName,name))
             .ToArray();
            // Captured before anything is changed, so the finally block can put the original
            // values back.
            object[] previousMaterials=materialProperties
                .Select(property=>
                    property.GetValue(materials))
                .ToArray();
            UIApplication previousApplication=
                documents.CurrentUIApplication;
            UIDocument previousDocument=documents.CurrentUIDocument;
            bool previousHomeClosing=DisposeLogic.IsClosingHomeworkspace;
            var failures=new List<Exception>();
            EngineController engine=null;
            DynamoScheduler scheduler=null;
            HomeWorkspaceModel workspace=null;
            DynamoVaultExecutionReport report=null;
            var stopwatch=Stopwatch.StartNew();
            Logger.Write(
                "Personal Dynamo graph evaluation started in an isolated workspace; the open session is retained.",
                LogLevel.Info);
            try
            {
                // Synchronous mode with the inline thread makes workspace.Run finish before
                // returning, which RequireSuccessfulEvaluation depends on.
                scheduler=(DynamoScheduler)schedulerConstructor.Invoke(
                    new object[] {
                        new InlineSchedulerThread(),
                        TaskProcessMode.Synchronous
                    });
                // A separate engine keeps this graph's state out of the open session's engine
                // while sharing its library services and geometry factory path.
                engine=new EngineController(
                    dynamo.LibraryServices,
                    (string)geometryFactoryPath.GetValue(dynamo),
                    false);
                // Points shared document state at the target document for this run; the last lines
                // of the finally block restore it.
                documents.CurrentUIApplication=application;
                documents.CurrentUIDocument=application.ActiveUIDocument;
                materials.InitializeForActiveDocumentOnIdle();
                workspace=WorkspaceModel.FromJson(
                    graph,
                    dynamo.LibraryServices,
                    engine,
                    scheduler,
                    dynamo.NodeFactory,
                    true,
                    false,
                    dynamo.CustomNodeManager) as HomeWorkspaceModel;
                if(workspace==null)
                {
                    throw new InvalidOperationException(
                        "The personal graph is not a home workspace.");
                }
                workspace.RunSettings.RunType=RunType.Manual;
                workspace.RunSettings.RunEnabled=true;
                EvaluationCompletedEventArgs evaluation=null;
                // The handler stores the result. With synchronous scheduling it is set during Run,
                // so a null afterwards means evaluation never completed.
                workspace.EvaluationCompleted+=(_,args)=>evaluation=args;
                workspace.Run();
                RequireSuccessfulEvaluation(evaluation);
                // Any transaction the graph left open is closed before collect reads the
                // workspace.
                TransactionManager.Instance.ForceCloseTransaction();
                report=collect(workspace);
            }
            catch(Exception exception)
            {
                // Reflection wraps errors in TargetInvocationException, so the inner exception is
                // recorded instead.
                failures.Add(Unwrap(exception));
            }
            finally
            {
                Cleanup(
                    ()=>TransactionManager.Instance.ForceCloseTransaction(),
                    failures);
                // The flag is true only while the workspace and engine are disposed. It is then
                // set back even if disposal failed, because Cleanup never throws.
                DisposeLogic.IsClosingHomeworkspace=true;
                Cleanup(()=>workspace?.Dispose(),failures);
                Cleanup(()=>
                {
                    if(engine!=null&&!engine.IsDisposed)
                    {
                        engine.Dispose();
                    }
                },failures);
                DisposeLogic.IsClosingHomeworkspace=previousHomeClosing;
                Cleanup(()=>
                {
                    if(scheduler!=null)
                    {
                        schedulerShutdown.Invoke(scheduler,null);
                    }
                },failures);
                // Each material id is restored in its own step, so one failing setter does not
                // stop the rest.
                for(int i=0;i<materialProperties.Length;i++)
                {
                    Cleanup(()=>
                        materialProperties[i].SetValue(
                            materials,
                            previousMaterials[i]),failures);
                }
                documents.CurrentUIApplication=previousApplication;
                documents.CurrentUIDocument=previousDocument;
            }
            // Rethrowing through ExceptionDispatchInfo keeps a single failure's original stack
            // trace.
            if(failures.Count>0)
            {
                Logger.Write(
                    $"Isolated personal Dynamo evaluation failed. Duration: {stopwatch.ElapsedMilliseconds} ms.",
                    LogLevel.Error);
                ExceptionDispatchInfo.Capture(
                    failures.Count==1
                        ?failures[0]
                        :new AggregateException(failures)).Throw();
            }
            Logger.Write(
                $"Isolated personal Dynamo evaluation completed. Duration: {stopwatch.ElapsedMilliseconds} ms.",
                LogLevel.Info);
            return report;
        }

        /// <summary>
        /// Throws when no completion event arrived, and rethrows the evaluation's own error, with
        /// its stack trace, when evaluation failed.
        /// </summary>
        internal static void RequireSuccessfulEvaluation(
            EvaluationCompletedEventArgs evaluation)
        {
            if(evaluation==null)
            {
                throw new InvalidOperationException(
                    "The isolated Dynamo evaluation did not complete synchronously.");
            }
            if(!evaluation.EvaluationSucceeded)
            {
                ExceptionDispatchInfo.Capture(evaluation.Error).Throw();
            }
        }

        /// <summary>
        /// Runs one cleanup step and records its failure instead of throwing, so every later step
        /// still runs.
        /// </summary>
        private static void Cleanup(
            Action cleanup,List<Exception> failures)
        {
            try
            {
                cleanup();
            }
            catch(Exception exception)
            {
                failures.Add(Unwrap(exception));
            }
        }

        private static Exception Unwrap(Exception exception)
        {
            return exception is TargetInvocationException invocation&&
                   invocation.InnerException!=null
                ?invocation.InnerException
                :exception;
        }
    }
}
