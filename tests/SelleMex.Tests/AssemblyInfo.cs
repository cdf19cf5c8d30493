using Xunit;

// The tests share one process-wide registry, the PC/SC readers and the token: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
