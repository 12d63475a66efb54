using Xunit;

// The host stand-ins keep their state in the folder named by one environment variable, and the
// code under test keeps static caches: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
