/*
 * Supplies the task-dialog icon images. They are read once from the embedded resources of the
 * assembly that holds telretiaDialog and are then served from an in-memory dictionary. The first
 * GetIcon call triggers LoadIcons through the Lazy, and LoadIcons tries each of the four icons.
 * Only icons whose resource was found and decoded are kept. A missing one is logged as a warning
 * and left out, so later lookups for it return null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.UI;
using telretia.UI.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace telretia.Core
{
    internal static class TaskDialogIconCache
    {
        /// <summary>
        /// Lazy with its default thread-safety mode runs LoadIcons at most once, even when several
        /// threads ask for an icon at the same moment; the resource scan and decoding are paid only
        /// on first use.
        /// </summary>
        private static readonly Lazy<Dictionary<TaskDialogIcon, ImageSource>> _icons = new Lazy<Dictionary<TaskDialogIcon, ImageSource>>(LoadIcons);

        public static ImageSource GetIcon(TaskDialogIcon icon)
        {
            Dictionary<TaskDialogIcon, ImageSource> icons = _icons.Value;
            // Icons that failed to load, and any icon value never added (such as
            // TaskDialogIconNone), are absent here, so callers get null instead of an exception.
            if (icons.ContainsKey(icon))
                return icons[icon];

            return null;
        }

        private static Dictionary<TaskDialogIcon, ImageSource> LoadIcons()
        {
            Dictionary<TaskDialogIcon, ImageSource> icons = new Dictionary<TaskDialogIcon, ImageSource>();
            AddIcon(icons, TaskDialogIcon.TaskDialogIconError, "TD_Error.png");
            AddIcon(icons, TaskDialogIcon.TaskDialogIconWarning, "TD_Warning.png");
            AddIcon(icons, TaskDialogIcon.TaskDialogIconInformation, "TD_Information.png");
            AddIcon(icons, TaskDialogIcon.TaskDialogIconShield, "TD_Shield.png");

            return icons;
        }

        private static void AddIcon(Dictionary<TaskDialogIcon, ImageSource> icons, TaskDialogIcon icon, string fileName)
        {
            ImageSource image = LoadImage(fileName);
            if (image == null)
            {
                Logger.Write("Task dialog icon resource not found. FileName: " + fileName,
                    LogLevel.Warning);
                return;
            }

            icons[icon] = image;
            Logger.Write(string.Format("Task dialog icon loaded. Icon: {0}, FileName: {1}", icon, fileName),
                LogLevel.Debug);
        }

        private static ImageSource LoadImage(string fileName)
        {
            try
            {
                Assembly assembly = typeof(telretiaDialog).Assembly;
                // Matching by the end of the resource name ignores whatever namespace prefix the
                // manifest name carries; the first name listed by GetManifestResourceNames that
                // matches wins.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(resourceName))
                    return null;

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;

                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the stream may be disposed
                    // when the using block ends; Freeze then lets the bitmap be used from threads
                    // other than the one that created it.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                // Any load or decode failure is logged and reported as null, so AddIcon logs the
                // missing icon and skips it rather than failing the whole cache.
                Logger.Write(ex, LogLevel.Error);
                return null;
            }
        }
    }
}
