// The game keeps its state in singletons and the Unity stand-in runs one frame loop, so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
