/*
 * Checks DepthRidges.Apply on four small fixtures against DepthRidges.Limit run over an explicit
 * edge list built by Edges. It also checks that inputs stay unchanged, masked pixels pass through,
 * a gentle gradient survives and a sharp step is limited. A 1036-square flat map then measures
 * managed allocation on the current thread and writes the figure to a text file.
 */
namespace TalmeLor;

internal static class DepthRidgeGridTests
{
    internal static void Run(Action<bool, string> check, string output)
    {
        // A fixed seed keeps the random fixtures the same on every run.
        var rng = new Random(721);
        for (int pattern = 0; pattern < 4; pattern++)
        {
            const int w = 43, h = 29;
            var depth = new float[w * h];
            var mask = new byte[depth.Length];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                depth[i] = pattern switch
                {
                    1 => y < 14 ? 0.1f : 0.9f,
                    0 => (float)(0.3 + x * 0.0003 + y * 0.0002),
                    2 => (float)rng.NextDouble(),
                    _ => (float)rng.NextDouble()
                };
                // && binds tighter than ||. Pattern 2 cuts about a quarter of pixels at random,
                // and pattern 3 cuts column 21 plus every seventh diagonal.
                mask[i] = pattern == 2 && rng.NextDouble() < 0.25 || (pattern == 3 && (x == 21 || ((x + y) % 7) == 0)) ? (byte)0 : (byte)255;
            }
            var original = depth.ToArray();
            var originalMask = mask.ToArray();
            var model = new DepthMeshResult
            {
                Width = w,
                Height = h,
                Depth = depth,
                Mask = mask,
                PreviewBgra = new byte[depth.Length * 4]
            };
            const double x0 = 0.04, x1 = 0.07, z0 = 8;
            const double maxEdge = 0.25;
            // With these constants the limits are about 0.0103 horizontal (2·0.04/7.75), 0.0181
            // vertical (2·0.07/7.75) and 0.0208 diagonal (2·0.0806/7.75).
            var expected = DepthRidges.Limit(depth.Select(v => (double)v).ToArray(), Edges(mask, w, h, 2 * x0 / (z0 - maxEdge), 2 * x1 / (z0 - maxEdge), 2 * Math.Sqrt(x0 * x0 + x1 * x1) / (z0 - maxEdge)));
            var result = DepthRidges.Apply(model, x0, x1, z0);
            check(result.Depth.Select((v, i) => Math.Abs(v - expected[i])).Max() < 1e-7, $"Implicit ridge grid fixture {pattern} matches the previous graph envelope within float precision");
            check(depth.SequenceEqual(original) && mask.SequenceEqual(originalMask), $"Ridge fixture {pattern} leaves original depth and cutout unchanged");
            check(result.Depth.Where((_, i) => mask[i] < 128).SequenceEqual(depth.Where((_, i) => mask[i] < 128)), $"Ridge fixture {pattern} preserves excluded pixels and does not bridge cutout gaps");
            // Pattern 0 steps by only 0.0003 per column and 0.0002 per row, well inside every
            // limit, so nothing should change.
            if (pattern == 0) check(result.Depth.SequenceEqual(original), "Grid ridge repair preserves a gentle facial-depth gradient without smoothing it");
            if (pattern == 1)
            {
                const double verticalLimit = 2 * x1 / (z0 - maxEdge);
                // Indices 0 to w*(h-1) - 1 cover every vertical pair of pixels over the h rows.
                check(Enumerable.Range(0, w * (h - 1)).All(i => Math.Abs(result.Depth[i + w] - result.Depth[i]) <= verticalLimit + 1e-7), "Grid ridge repair limits an abrupt horizontal depth step without texture edits");
            }
        }
        var large = new DepthMeshResult
        {
            Width = 1036,
            Height = 1036,
            Depth = Enumerable.Repeat(0.5f, 1036 * 1036).ToArray(),
            Mask = Enumerable.Repeat((byte)255, 1036 * 1036).ToArray(),
            PreviewBgra = new byte[1036 * 1036 * 4]
        };
        // The difference in current-thread allocated bytes covers only the Apply call.
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        var high = DepthRidges.Apply(large, 0.04, 0.04, 8);
        long allocated = GC.GetAllocatedBytesForCurrentThread() - allocationBefore;
        check(high.Depth.Length == 1036 * 1036 && high.Depth.All(v => v == 0.5f), "Ridge repair processes a 1036-square depth map without reducing its resolution");
        check(allocated < 180L * 1024 * 1024, "High-resolution ridge repair stays below 180 MiB of managed allocations without a materialized edge graph");
        File.WriteAllText(Path.Combine(output, "ridge-grid-memory.txt"), $"1036 x 1036 flat-map ridge pass managed allocation: {allocated} bytes. This measures allocations for this fixture, not peak process memory or inference.\n");
    }

    /// <summary>
    /// Yields weighted neighbour pairs between in-mask pixels, using the same 128 threshold: right,
    /// down, and the two diagonals. A diagonal is added only when both orthogonal corners of that
    /// cell are also in the mask, so no link crosses a cutout gap.
    /// </summary>
    private static IEnumerable<(int A, int B, double Weight)> Edges(byte[] mask, int w, int h, double horizontal, double vertical, double diagonal)
    {
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int i = y * w + x; if (mask[i] < 128) continue;
            if (x + 1 < w && mask[i + 1] >= 128) yield return (i, i + 1, horizontal);
            if (y + 1 < h && mask[i + w] >= 128) yield return (i, i + w, vertical);
            if (x + 1 < w && y + 1 < h && mask[i + 1] >= 128 && mask[i + w] >= 128 && mask[i + w + 1] >= 128) yield return (i, i + w + 1, diagonal);
            if (x > 0 && y + 1 < h && mask[i - 1] >= 128 && mask[i + w] >= 128 && mask[i + w - 1] >= 128) yield return (i, i + w - 1, diagonal);
        }
    }
}
