using Xunit;

// AppConfig is one per process and every test shares the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
