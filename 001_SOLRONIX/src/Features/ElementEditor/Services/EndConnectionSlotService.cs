/*
 * Maintains the editor's end-connection slots, one for each connector. Initialize rebuilds the
 * slots, and EnsureFlangedEnd makes sure a flange keeps at least one FL end after a slot changes.
 */
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Models.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal static class EndConnectionSlotService
    {
        public static void Initialize(
            List<EndConnectionSlot> slots,
            int connectorCount,
            List<EndConnectionProfile> initialConnections,
            EndConnectionProfile? defaultConnection,
            bool useInitialConnections)
        {
            slots.Clear();

            for (var index = 0; index < connectorCount; index++)
            {
                // When useInitialConnections is set, initialConnections needs at least
                // connectorCount entries or the indexer throws; otherwise every slot gets the
                // default, or null when there is no default.
                var profile = useInitialConnections
                    ? initialConnections[index].Clone()
                    : defaultConnection?.Clone();

                slots.Add(new EndConnectionSlot
                {
                    Index = index,
                    Profile = profile
                });
            }
        }

        public static void EnsureFlangedEnd(
            string? componentName,
            List<EndConnectionSlot> slots,
            int changedSlotIndex)
        {
            if (!string.Equals(
                    componentName,
                    "FLANGE",
                    StringComparison.OrdinalIgnoreCase)
                || slots.Count == 0
                || slots.Any(slot => string.Equals(
                    slot.Profile?.EndType,
                    "FL",
                    StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // Slots with a null profile count as used, because only an IsNone value of true
            // excludes a slot.
            var usedSlots = slots
                .Where(slot => slot.Profile?.IsNone != true)
                .ToList();
            // A slot other than the one just changed is preferred, so the user's new choice is
            // kept: with two used slots and slot 0 changed, slot 1 becomes FL. A lone used slot is
            // overwritten, and if every slot is none, nothing changes.
            var targetSlot = usedSlots.FirstOrDefault(
                    slot => slot.Index != changedSlotIndex)
                ?? usedSlots.FirstOrDefault();

            if (targetSlot != null)
            {
                targetSlot.Profile = new EndConnectionProfile("FL", null);
            }
        }
    }
}
