/*
 * Scopes a component mapping can target: a family, a type or a single element.
 */
using System;
using SOLRONIX.Features.Isometrics.Models;

namespace SOLRONIX.Persistence.Models;

public enum MappingScope
{
    Family,
    Type,
    Element,
}
