using Xunit;

// The jobs share the update server stand-in and change what it serves, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
