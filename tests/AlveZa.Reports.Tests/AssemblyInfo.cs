using Xunit;

// The tests share the engine's static state and Mono's WinForms, and Mono can crash when parallel tests load the engine's references at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
