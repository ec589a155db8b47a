/*
 * Static store for the catalog arrays, filled by ComponentCatalogLoader.LoadStatic. Each array
 * starts empty, so code that reads before loading finds no entries instead of null.
 */
using SOLRONIX.Features.ElementEditor.Models.Catalog;
using System;

namespace SOLRONIX.Features.ElementEditor.Configuration;

public static class ComponentCatalog
{
  public static ComponentType[] ComponentTypes { get; internal set; } = Array.Empty<ComponentType>();
  public static PlaceholderEndType[] PlaceholderEndTypes { get; internal set; } = Array.Empty<PlaceholderEndType>();
  public static SupplementaryAttributeDefinition[] SupplementaryAttributes { get; internal set; } = Array.Empty<SupplementaryAttributeDefinition>();
}
