using Xunit;

// The stand-in engine's frame loop is one for the process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
