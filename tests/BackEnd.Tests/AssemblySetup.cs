using Xunit;

// Several sources keep their loaded trees in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
