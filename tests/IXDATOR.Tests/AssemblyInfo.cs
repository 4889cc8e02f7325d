using Xunit;

// The GUI library keeps process-wide state (the platform layer, thread-static allocators, the
// shared white texture), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
