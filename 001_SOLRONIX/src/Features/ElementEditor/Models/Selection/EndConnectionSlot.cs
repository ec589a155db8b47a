/*
 * Pairs a zero-based position with an optional end connection profile and builds the localized
 * texts shown for that slot.
 */
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using System;

namespace SOLRONIX.Features.ElementEditor.Models.Selection;

/// <summary>
/// One entry in the stored end-connection type sequence.
/// </summary>
public sealed class EndConnectionSlot
{
    public int Index { get; set; }

    public EndConnectionProfile Profile { get; set; }

    /// <summary>
    /// Shown one-based: Index 0 yields the slot label followed by 1.
    /// </summary>
    public string SlotText =>
        string.Format("{0} {1}", LocalizationService.GetString("Label_EndConnectionSlot"), Index + 1);

    /// <summary>
    /// No profile shows the unassigned label, a None profile shows the no-end-connections label,
    /// and any other profile shows its own text.
    /// </summary>
    public string DisplayText =>
        Profile == null
            ? LocalizationService.GetString("Label_EndConnectionUnassigned")
            : Profile.IsNone
                ? LocalizationService.GetString("Label_NoEndConnectionsChoice")
                : Profile.DisplayText;

    public string ToolTip => DisplayText;
}
