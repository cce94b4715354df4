using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

public class DepthRidgesTests
{
    [Fact]
    public void DepthRidgeGridSelfTestPasses()
    {
        // DepthRidgeGridTests' own fixtures: the implicit grid equals Limit on the explicit edge
        // graph, cut-out gaps are not bridged, inputs stay unchanged, and a 1036² map stays under
        // 180 MiB of managed allocation.
        var output = Directory.CreateTempSubdirectory("ridges").FullName;
        try { DepthRidgeGridTests.Run((ok, name) => Assert.True(ok, name), output); }
        finally { Directory.Delete(output, true); }
    }

    [Fact]
    public void LimitSpreadsAStepAlongLinksOnly()
    {
        double[] depth = { 0, 0, 0, 3, 3, 3 };
        var chain = Enumerable.Range(0, 5).Select(i => (i, i + 1, .2)).ToArray();
        var limited = DepthRidges.Limit(depth, chain);
        Assert.Equal(new[] { 0, 0, 0, .2, .4, .6 }, limited.Select(v => Math.Round(v, 12)));
        Assert.Equal(3, depth[3]);
        // Without a link between 1 and 2 the two regions are limited separately.
        Assert.Equal(new[] { 0, 0, 3.0, 3.0 }, DepthRidges.Limit([0, 0, 3.0, 3.0], [(0, 1, .2), (2, 3, .2)]));
    }
}
