/*
 * Registers the DynamoVault module with order 30, preheating Dynamo when a session starts,
 * processing pending personal Dynamo commands on every idle event and dropping the ones still
 * queued when the runtime shuts down.
 */
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.DynamoVault
{
    internal sealed class DynamoVaultModule : TelretiaModule
    {
        internal override int Order => 30;

        internal override void StartSession(UIApplication application)
        {
            DynamoVaultPreheat.TryPreheat(application);
        }

        internal override void OnIdling(UIApplication application)
        {
            PersonalDynamoCommand.ProcessPending(application);
        }

        internal override void Shutdown()
        {
            PersonalDynamoCommand.CancelPending();
        }
    }
}
