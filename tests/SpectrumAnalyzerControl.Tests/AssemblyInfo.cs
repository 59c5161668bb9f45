using Xunit;

// The program keeps its settings and fonts in statics and its controls need one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
