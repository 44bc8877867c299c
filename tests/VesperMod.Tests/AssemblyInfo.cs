using Xunit;

// The game's state is static, as in the game itself, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
