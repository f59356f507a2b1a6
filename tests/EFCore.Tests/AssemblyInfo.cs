using Xunit;

// The library keeps static state (CoreContext.CurrentUnitSystem, validation and export switches).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
