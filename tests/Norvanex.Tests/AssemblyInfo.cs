using Xunit;

// The Electron stand-in, the log and the program's services are process-wide: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
