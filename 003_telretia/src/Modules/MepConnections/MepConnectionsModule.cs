/*
 * Plugs fitting scroll rotation into the module lifecycle: StartSession initializes it, each idle
 * callback processes pending work with the current application, and Shutdown tears it down.
 */
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.MepConnections;

/// <summary>
/// Owns Connecting Placements' scoped scroll rotation and its runtime teardown.
/// </summary>
internal sealed class MepConnectionsModule : TelretiaModule
{
    internal override int Order => 60;

    internal override void StartSession(UIApplication application) => MepFittingScrollRotation.Initialize();

    internal override void OnIdling(UIApplication application) => MepFittingScrollRotation.ProcessPending(application);

    internal override void Shutdown() => MepFittingScrollRotation.Shutdown();
}
