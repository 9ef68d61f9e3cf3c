// The tests share the registry, the file system, the UI dispatcher and the analytics stand-in,
// so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
