using Xunit;

// The scan tests bind the probes' fixed ports, and the program's own scan probes them: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
