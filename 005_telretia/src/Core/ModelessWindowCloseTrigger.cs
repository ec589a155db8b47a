/*
 * The events on which ModelessWindowManager closes the modeless window it shows; combined as flags.
 */
using System;

namespace telretia.Core
{
    [Flags]
    internal enum ModelessWindowCloseTrigger
    {
        None = 0,
        ViewChanged = 1,
        DocumentChanged = 2,
        DocumentClosing = 4,
        AddinShutdown = 8
    }
}
