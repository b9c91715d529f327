using Xunit;

// Mono's WinForms and libgdiplus are not safe to use from parallel tests (the finsql test pumps WinForms messages).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
