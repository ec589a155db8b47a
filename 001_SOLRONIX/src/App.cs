/*
 * Revit external application whose startup returns Result.Failed and whose shutdown returns
 * Result.Succeeded, doing nothing else.
 */
using Autodesk.Revit.UI;

namespace SOLRONIX
{
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Failed;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
