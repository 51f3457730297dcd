using Xunit;

// The stand-in's drawing, editor and licence folder are static, as in AutoCAD: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
