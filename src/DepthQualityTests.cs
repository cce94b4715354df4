/*
 * Self-checks for depth sizing, AI depth import and mesh resampling. Each result goes to the check
 * callback with a message, and the retained depth map is saved as a PNG in the output folder.
 */
namespace TalmeLor;

internal static class DepthQualityTests
{
    internal static void Run(Action<bool, string> check, string output)
    {
        // 2000 wide gives scale 1036/2000 = 0.518, so 1000 high becomes 518.
        var q = DepthQuality.GridSize(2000, 1000, 1036, 1036, "High Detail");
        check(q == (1036, 518), "High Detail retains optional 1036-pixel AI output at the portrait aspect ratio");
        // The scale is clamped to 1, so a 953x960 photo stays at its own size.
        q = DepthQuality.GridSize(953, 960, 1036, 1036, "High Detail");
        check(q == (953, 960), "Depth retention does not invent resolution beyond the source photo");
        q = DepthQuality.GridSize(3000, 3000, 2048, 2048, "High Detail");
        check(q == (1036, 1036), "High Detail is bounded to 1036 pixels per edge");
        // Draft 160/1600 = 0.1 gives 160x120; Standard 384/1600 = 0.24 gives 384x288.
        q = DepthQuality.GridSize(1600, 1200, 1036, 1036, "Draft");
        check(q == (160, 120) && DepthQuality.GridSize(1600, 1200, 1036, 1036, "Standard") == (384, 288), "Draft and Standard depth resolutions preserve their previous behavior");

        var mask = Enumerable.Repeat((byte)255, 1036 * 128).ToArray();
        var raw = new float[1036 * 128];
        // A vertical ramp from 0.1 to 0.9 with a small sine ripple along x that repeats every 4
        // columns.
        for (int y = 0; y < 128; y++) for (int x = 0; x < 1036; x++) raw[y * 1036 + x] = (float)(0.1 + 0.8 * y / 127.0 + 0.015 * Math.Sin(x * Math.PI / 2));
        var depth = AiDepthEstimator.BuildDepthResult(mask, 1036, 128, "High Detail", raw, 1036, 128);
        check(depth.Width == 1036 && depth.Height == 128, "AI depth import retains all available High Detail samples instead of reducing to 512");
        var sorted = raw.OrderBy(v => v).ToArray();
        // The expected values treat the 2nd and 98th percentiles of the raw input as the 0 and 1
        // normalization points.
        var low = sorted[(int)(sorted.Length * 0.02)];
        var high = sorted[(int)(sorted.Length * 0.98)];
        // Row 64, column 501: sin(501π/2) = 1 is a ripple peak, while column 502 gives sin(251π) =
        // 0, so the raw value drops to the right.
        int speckle = 64 * 1036 + 501;
        double expected = (raw[speckle] - low) / (high - low);
        check(Math.Abs(depth.Depth[speckle] - expected) < 1e-6, "Subtle model depth features are retained without an automatic bilateral blur");
        check(raw[speckle] > raw[speckle + 1] && depth.Depth[speckle] > depth.Depth[speckle + 1], "Narrow model depth features survive High Detail import with their original direction");

        var meshHighDetail = PortraitPoints.MeshGrid(depth.Mask, depth.Depth, 1036, 128, 1036);
        var meshCompact = PortraitPoints.MeshGrid(depth.Mask, depth.Depth, 1036, 128, 512);
        check(meshHighDetail.Width == 1036 && meshHighDetail.Height == 128 && meshHighDetail.Depth == depth.Depth, "Retained-detail mesh uses the full floating-point AI depth without another resampling step");
        check(meshCompact.Width == 512 && meshCompact.Height < 128, "Compact mesh remains the default for older projects");

        var highRange = new float[1036 * 2];
        var highRangeMask = Enumerable.Repeat((byte)255, highRange.Length).ToArray();
        // A linear ramp from 0 to 1 across each 1036-column row, used to count distinct output
        // levels.
        for (int i = 0; i < highRange.Length; i++) highRange[i] = (i % 1036) / 1035.0f;
        var highRangeMap = AiDepthEstimator.BuildDepthResult(highRangeMask, 1036, 2, "High Detail", highRange, 1036, 2);
        check(highRangeMap.Depth.Take(1036).Distinct().Count() > 950, "Smooth depth slopes retain more than 950 levels rather than an 8-bit height staircase");
        check(highRangeMap.Depth.Skip(30).Take(950).Zip(highRangeMap.Depth.Skip(31).Take(950), (a, b) => b > a).All(x => x), "A smooth depth slope stays strictly increasing away from normalization endpoints");

        // Foreground is columns 3–519 at 0.65. The background is 100, so any background leaking
        // into resampled foreground would show far outside the 1e-6 tolerance.
        var boundaryMask = new byte[1040 * 32];
        var boundaryDepth = Enumerable.Repeat(100f, boundaryMask.Length).ToArray();
        for (int y = 0; y < 32; y++)
            for (int x = 3; x < 520; x++) { boundaryMask[y * 1040 + x] = 255; boundaryDepth[y * 1040 + x] = 0.65f; }
        var boundary = PortraitPoints.MeshGrid(boundaryMask, boundaryDepth, 1040, 32, 728);
        check(boundary.Depth.Where((_, i) => boundary.Mask[i] != 0).All(v => Math.Abs(v - 0.65f) < 1e-6), "Mesh resampling excludes masked background depths at cutout boundaries");
        check(boundaryDepth[0] == 100 && boundaryMask[0] == 0, "Mesh detail processing leaves the original mask and depth untouched");
        bool rejectedOversizedGrid = false;
        // 1037 is one past the 1036 used above, and MeshGrid is expected to throw
        // ArgumentOutOfRangeException for it.
        try { PortraitPoints.MeshGrid(mask, raw, 1036, 128, 1037); }
        catch (ArgumentOutOfRangeException) { rejectedOversizedGrid = true; }
        check(rejectedOversizedGrid, "Oversized mesh detail requests are rejected before allocation");
        PortraitStudio.SavePng(Path.Combine(output, "depth-quality-retained.png"), PortraitStudio.DepthImage(depth));
    }
}
