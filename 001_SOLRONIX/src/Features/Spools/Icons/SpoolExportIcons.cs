/*
 * Maps an export status to an embedded status bitmap: 0 to start, 1 to stop, 2 to warning, and any
 * other value to no icon at all.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using SOLRONIX.UI.Helpers;

namespace SOLRONIX.Features.Spools.Icons;

internal static class SpoolExportIcons
{
    internal static BitmapImage? Load(int status)
    {
        var resourceName = status switch
        {
            0 => "SOLRONIX.resources.icons.Status.Start.png",
            1 => "SOLRONIX.resources.icons.Status.Stop.png",
            2 => "SOLRONIX.resources.icons.Status.Warning.png",
            _ => null
        };

        return resourceName is null ? null : ImageHelper.LoadEmbeddedBitmapImage(resourceName);
    }
}
