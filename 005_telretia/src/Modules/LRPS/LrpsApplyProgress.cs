/*
 * Defines the fixed phases of an apply run as percentage ranges on a 0 to 100 progress scale, each
 * with a label resource key and a colour. Each phase's End equals the next phase's Start, so the
 * phases listed in Phases cover the whole scale without gaps or overlaps.
 */
using System.Collections.Generic;

namespace telretia.Modules.LRPS
{
    internal sealed class LrpsProgressPhase
    {
        internal double Start { get; }
        internal double End { get; }
        internal string LabelKey { get; }
        /// <summary>
        /// A packed colour value. None of the values below set anything above the low 24 bits.
        /// </summary>
        internal uint Color { get; }

        /// <summary>
        /// The constructor does not check its inputs, so keeping Start no greater than End and
        /// keeping the ranges contiguous depends on the values below.
        /// </summary>
        internal LrpsProgressPhase(double start, double end, string labelKey, uint color)
        {
            Start = start;
            End = end;
            LabelKey = labelKey;
            Color = color;
        }
    }

    internal static class LrpsApplyProgress
    {
        /// <summary>
        /// Widths in points: References, SharedParameters, CollectElements and DissolveGroups each
        /// get 8; ElementLocations gets 13; AssignValues gets 27, the largest; WriteValues gets 16;
        /// the group phases get 2 or 3 each; and Commit gets 1.
        /// </summary>
        internal static readonly LrpsProgressPhase References =
            new LrpsProgressPhase(0, 8, "LRPS_ProgressReferences", 0x5B9BD5);
        internal static readonly LrpsProgressPhase SharedParameters =
            new LrpsProgressPhase(8, 16, "LRPS_ProgressSharedParameters", 0x35B6A0);
        internal static readonly LrpsProgressPhase CollectElements =
            new LrpsProgressPhase(16, 24, "LRPS_ProgressCollectElements", 0x8CBF51);
        internal static readonly LrpsProgressPhase ElementLocations =
            new LrpsProgressPhase(24, 37, "LRPS_ProgressElementLocations", 0x4ABCD2);
        internal static readonly LrpsProgressPhase AssignValues =
            new LrpsProgressPhase(37, 64, "LRPS_ProgressAssignValues", 0x9D7AD6);
        internal static readonly LrpsProgressPhase DissolveGroups =
            new LrpsProgressPhase(64, 72, "LRPS_ProgressDissolveGroups", 0xE69B4C);
        internal static readonly LrpsProgressPhase WriteValues =
            new LrpsProgressPhase(72, 88, "LRPS_ProgressWriteValues", 0xDD789D);
        internal static readonly LrpsProgressPhase RecreateGroups =
            new LrpsProgressPhase(88, 91, "LRPS_ProgressRecreateGroups", 0xD8B64C);
        internal static readonly LrpsProgressPhase GroupLocations =
            new LrpsProgressPhase(91, 94, "LRPS_ProgressGroupLocations", 0x83A6E6);
        internal static readonly LrpsProgressPhase AssignGroupValues =
            new LrpsProgressPhase(94, 97, "LRPS_ProgressAssignGroupValues", 0xC098DA);
        internal static readonly LrpsProgressPhase WriteGroupValues =
            new LrpsProgressPhase(97, 99, "LRPS_ProgressWriteGroupValues", 0xDF8E6B);
        internal static readonly LrpsProgressPhase Commit =
            new LrpsProgressPhase(99, 100, "LRPS_ProgressCommit", 0x4EB675);

        /// <summary>
        /// The phases are listed in run order, from 0 to 100. Changing one boundary means moving
        /// the neighbouring phase's boundary too.
        /// </summary>
        internal static IReadOnlyList<LrpsProgressPhase> Phases { get; } =
            new[]
            {
                References,
                SharedParameters,
                CollectElements,
                ElementLocations,
                AssignValues,
                DissolveGroups,
                WriteValues,
                RecreateGroups,
                GroupLocations,
                AssignGroupValues,
                WriteGroupValues,
                Commit
            };
    }
}
