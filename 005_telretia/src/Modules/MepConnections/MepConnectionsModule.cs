/*
 * Hooks the wheel-driven fitting rotation into the module lifecycle: it is initialized when a
 * session starts, given pending work on each idle call, and shut down with the module.
 */
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.MepConnections
{
    internal sealed class MepConnectionsModule : TelretiaModule
    {
        internal override int Order => 60;

        internal override void StartSession(UIApplication application)
        {
            MepFittingScrollRotation.Initialize();
        }

        internal override void OnIdling(UIApplication application)
            => MepFittingScrollRotation.ProcessPending(application);

        internal override void Shutdown() => MepFittingScrollRotation.Shutdown();
    }
}
