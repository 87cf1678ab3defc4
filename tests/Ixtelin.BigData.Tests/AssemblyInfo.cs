using Xunit;

// The tests share the stand-in servers, which one of them stops for a while, and log files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
