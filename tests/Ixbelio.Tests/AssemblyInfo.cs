using Xunit;

// The simulated devices stream in real time: tests run one at a time so that their timings hold on a busy machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
