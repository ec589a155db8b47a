/*
 * Fills ComponentCatalog by building the three arrays in turn and logging success at Info level.
 * Any exception is logged as an error and rethrown, so the caller has to handle a failed load.
 */
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Infrastructure.Logging;
using System;
using SOLRONIX.Features.ElementEditor.Models.Catalog;

namespace SOLRONIX.Features.ElementEditor.Configuration
{
  internal static class ComponentCatalogLoader
  {
    /// <summary>
    /// Populates ComponentCatalog.ComponentTypes, ComponentCatalog.PlaceholderEndTypes
    /// and ComponentCatalog.SupplementaryAttributes.
    /// </summary>
    internal static void LoadStatic()
    {
      try
      {
        // If a later step throws, the arrays already assigned stay in place, leaving the catalog
        // partly updated.
        ComponentCatalog.ComponentTypes = ComponentCatalogDefinitions.CreateComponentTypes();
        ComponentCatalog.PlaceholderEndTypes = ComponentCatalogDefinitions.CreatePlaceholderEndTypes();
        ComponentCatalog.SupplementaryAttributes = ComponentCatalogDefinitions.CreateSupplementaryAttributes();

        Logger.Write("Static component catalog loaded", LogLevel.Info);
      }
      catch (Exception e)
      {
        Logger.Write(e, LogLevel.Error);
        throw;
      }
    }
  }
}
