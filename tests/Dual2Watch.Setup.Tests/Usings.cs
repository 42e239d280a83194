global using Xunit;

// One setup at a time: a starting wizard deletes the temp UI folders of other runs, so a wizard or
// /app window of a parallel test could lose its page while it starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
