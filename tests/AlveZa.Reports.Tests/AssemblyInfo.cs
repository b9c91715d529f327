using Xunit;

// Mono can crash when parallel tests load the engine's references at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
