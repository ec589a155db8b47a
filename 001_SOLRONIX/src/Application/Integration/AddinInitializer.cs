/*
 * The services SOLRONIXRuntime.Start sets up before the panes exist: the host application's
 * identity (version, language, window), then the component catalog and the family cache, which
 * both read from it. A failure is logged and reported as false, and Start then aborts.
 */
using System;
using Autodesk.Revit.UI;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Context;

namespace SOLRONIX.Application.Integration
{
    internal static class AddinInitializer
    {
        internal static bool Initialize(UIControlledApplication application)
        {
            try
            {
                RevitApplicationContext.Initialize(application);
                Logger.Write($"SOLRONIX {ProductInfo.Version} starting in Revit {RevitApplicationContext.SubVersionNumber} ({RevitApplicationContext.Language}).");
                ComponentCatalogLoader.LoadStatic();
                FamilyCacheHelper.InitializeCache();
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Initialize SOLRONIX", ex);
                return false;
            }
        }
    }
}
