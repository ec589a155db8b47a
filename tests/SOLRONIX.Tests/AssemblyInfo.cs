using Xunit;

// SOLRONIX keeps its session in static state (host context, catalog, family cache), as in Revit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
