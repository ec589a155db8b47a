/*
 * Revit entry point: startup returns Result.Failed and shutdown returns Result.Succeeded, doing no
 * other work.
 */
using Autodesk.Revit.UI;

namespace SOLRONIX;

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
