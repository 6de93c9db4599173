using Xunit;

// The engine keeps some shared static buffers, as the product does: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
