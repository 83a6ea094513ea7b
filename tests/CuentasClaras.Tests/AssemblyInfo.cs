// The app keeps its state in static members of App, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
