using Xunit;

// The pipeline's Report keeps one static file map and the UI's UIManager is a process-wide singleton:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
