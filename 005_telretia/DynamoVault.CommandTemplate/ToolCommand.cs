/*
 * Template of one personal Dynamo tool's ribbon command (see DynamoVault.CommandTemplate.csproj).
 * Revit loads the written copy from the button; the command finds the telretia runtime that wrote
 * it among the loaded assemblies, by full name and module version id, and hands the call to its
 * public PersonalDynamoCommand.ExecuteTool. Without that runtime it fails with the stored text.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Telretia.DynamoTools
{
    [Transaction(TransactionMode.Manual)]
    public sealed class Tool_11111111111111111111111111111111 : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string identity = "RUNTIME_IDENTITY_PLACEHOLDER                                                                                                                                                                                                                                    ".TrimEnd();
            MethodInfo execute = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.FullName != identity
                    || assembly.ManifestModule.ModuleVersionId.ToString("N") != "22222222222222222222222222222222")
                    continue;
                execute = assembly.GetType("telretia.Modules.DynamoVault.PersonalDynamoCommand")
                    ?.GetMethod("ExecuteTool", BindingFlags.Public | BindingFlags.Static);
            }
            if (execute == null)
            {
                message = "RUNTIME_UNAVAILABLE_PLACEHOLDER                                                                                                                                                                                                                                 ".TrimEnd();
                return Result.Failed;
            }
            object[] arguments = { "11111111111111111111111111111111", commandData, message, elements };
            try
            {
                Result result = (Result)execute.Invoke(null, arguments);
                message = (string)arguments[2];
                return result;
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }
    }
}
