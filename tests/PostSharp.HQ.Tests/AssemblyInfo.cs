using Xunit;

// The in-process tests share the test host's registry (under the HOME of test.runsettings).
[assembly: CollectionBehavior( DisableTestParallelization = true )]
