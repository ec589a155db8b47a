/*
 * Copies a default settings file embedded in the assembly to the given path, picking the resource
 * by the target's file name. It reports success as true or false. A missing resource or any I/O
 * error returns false, which makes the caller build defaults in code instead.
 */
using SOLRONIX.Infrastructure.Logging;
using System;
using System.IO;
using System.Reflection;

namespace SOLRONIX.Configuration.Storage
{
    internal static class SettingsResourceProvider
    {
        internal static bool TryExtract(string outputPath)
        {
            try
            {
                // For example, a target of ...\IsoSettings.json looks up
                // "SOLRONIX.resources.configs.IsoSettings.json".
                string asmName = "SOLRONIX.resources.configs." + Path.GetFileName(outputPath);

                var asm = Assembly.GetExecutingAssembly();

                using (var resourceStream = asm.GetManifestResourceStream(asmName))
                {
                    if (resourceStream == null)
                    {
                        Logger.Write($"Embedded resource '{asmName}' not found.", LogLevel.Warning);
                        return false;
                    }

                    // FileMode.Create replaces any existing file. A missing target folder throws,
                    // and that exception is turned into false by the catch below.
                    using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    {
                        resourceStream.CopyTo(stream);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex);
                return false;
            }

        }
    }
}
