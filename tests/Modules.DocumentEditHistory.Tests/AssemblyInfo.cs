// Test classes share static runtime state (settings, logger, stand-in registries): one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
