using Xunit;

// The tests share the registry, the runtime's options and the stand-ins' files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
