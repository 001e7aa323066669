using Xunit;

// The engine stand-in keeps one frame loop, one random and one catalogue for the process, as the
// engine does: tests that drive them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
