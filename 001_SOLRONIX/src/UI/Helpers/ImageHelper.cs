/*
 * Loads images embedded as manifest resources of this assembly. One method caches frozen bitmaps
 * by their full resource name and turns every failure into null. The other builds a new sized
 * Image control from an icon name under a fixed namespace and throws when the resource is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Logger = SOLRONIX.Infrastructure.Logging.Logger;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.UI.Helpers
{
    public class ImageHelper
    {
        /// <summary>
        /// Keys use ordinal comparison, so resource names must match case exactly. The cache is
        /// shared by all callers and guarded by BitmapCacheLock.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> BitmapCache = new Dictionary<string, BitmapImage>(StringComparer.Ordinal);
        private static readonly object BitmapCacheLock = new object();

        /// <summary>
        /// Loads a BitmapImage from an embedded resource and caches it.
        /// </summary>
        public static BitmapImage? LoadEmbeddedBitmapImage(string resourcePath)
        {
            try
            {
                // The lookup and the load both happen inside the lock, so two threads asking for
                // the same name load it only once.
                lock (BitmapCacheLock)
                {
                    if (BitmapCache.TryGetValue(resourcePath, out BitmapImage cachedImage))
                    {
                        return cachedImage;
                    }

                    Assembly assembly = Assembly.GetExecutingAssembly();
                    using var stream = assembly.GetManifestResourceStream(resourcePath);
                    if (stream == null)
                    {
                        // A missing resource is not cached, so a later call tries again.
                        return null;
                    }

                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad decodes the whole stream during EndInit, so the using block can
                    // dispose the stream right afterwards. Freeze makes the cached bitmap
                    // read-only and usable from any thread.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    BitmapCache[resourcePath] = image;
                    return image;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Loads an image from embedded resources in SOLRONIX.resources.icons.Actions.
        /// Throws FileNotFoundException if resource is missing.
        /// </summary>
        public static Image LoadEmbeddedImage(string resourceName, int width = 16, int height = 16)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Direkt über den Root-Namespace laden, statt über GetName() vom Typ
            string baseNamespace = "SOLRONIX.resources.icons.Actions";
            // The name is appended as given, so "Export.png" becomes
            // "SOLRONIX.resources.icons.Actions.Export.png".
            string resourcePath = $"{baseNamespace}.{resourceName}";

            using (System.IO.Stream? stream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                    throw new System.IO.FileNotFoundException(LocalizationService.GetString("Icons_ResourceMissing", resourcePath));

                BitmapImage imageSource = new BitmapImage();
                imageSource.BeginInit();
                imageSource.StreamSource = stream;
                imageSource.CacheOption = BitmapCacheOption.OnLoad;
                imageSource.EndInit();

                // Nothing here is cached, so each call decodes the resource again and returns a
                // new control.
                return new Image
                {
                    Source = imageSource,
                    Width = width,
                    Height = height
                };
            }
        }
    }
}
