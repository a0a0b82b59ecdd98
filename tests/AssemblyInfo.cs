using Xunit;

// The forms and the native libraries are driven from one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
