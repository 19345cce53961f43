// All tests share the stand-in's one in-memory farm: run them one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
