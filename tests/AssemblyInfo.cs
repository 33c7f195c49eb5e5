using Xunit;

// Devices, ports and timers are shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
