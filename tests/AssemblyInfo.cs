using Xunit;

// RenmeRen's config file name and PosClientLan's listener are static: tests share them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
