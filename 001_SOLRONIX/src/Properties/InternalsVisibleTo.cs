/*
 * The test assemblies reach SOLRONIX's internal services.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SOLRONIX.Tests")]
[assembly: InternalsVisibleTo("SOLRONIX.Export.Tests")]
