using Xunit;

// The program's singletons, settings and files are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
