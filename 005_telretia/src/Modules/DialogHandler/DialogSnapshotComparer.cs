/*
 * Treats two dialog snapshots as the same dialog when their IdentityKey strings match ordinally,
 * so sets or dictionaries using this comparer keep one entry per dialog. It holds no state, so one
 * shared instance serves every caller.
 */
using System;
using System.Collections.Generic;

namespace telretia.Modules.DialogHandler;

internal sealed class DialogSnapshotComparer : IEqualityComparer<DialogSnapshot>
{
    public static readonly DialogSnapshotComparer Instance = new DialogSnapshotComparer();

    /// <summary>
    /// The private constructor makes Instance the only way to obtain the comparer.
    /// </summary>
    private DialogSnapshotComparer()
    {
    }

    public bool Equals(DialogSnapshot? x, DialogSnapshot? y)
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        return string.Equals(x.IdentityKey, y.IdentityKey, StringComparison.Ordinal);
    }

    public int GetHashCode(DialogSnapshot obj)
    {
        if (obj is null)
        {
            return 0;
        }

        // A null key hashes like an empty string, which keeps the hash consistent with Equals,
        // where two null keys compare equal.
        return StringComparer.Ordinal.GetHashCode(obj.IdentityKey ?? string.Empty);
    }
}
