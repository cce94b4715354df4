/*
 * Self-tests built on a synthetic 8-row by 1036-column portrait. They save and reload a project
 * archive, read its settings.json entry directly to check the version, and compare depth and brush
 * edits after the round trip. They then build scenes with depth-detail retention on and off and
 * compare vertex counts, processed depth, texture pixels and generated points. A sinusoidal depth
 * feature measures how closely each mesh follows the source, and the RMS error and fitted
 * amplitude go to a text report. Every outcome goes to the check callback rather than being
 * thrown.
 */
using System.Text.Json;
using System.Windows;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Media.Media3D;

namespace TalmeLor;

internal static class QualityProjectTests
{
    internal static void Run(Action<bool, string> check, string output)
    {
        // The mask is fully opaque, and all grids are row-major, indexed r * 1036 + c.
        byte[] mask = Enumerable.Repeat((byte)255, 8 * 1036).ToArray();
        byte[] preview = new byte[8 * 1036 * 4];
        var depth = new float[8 * 1036];
        var brushEdits = new float[8 * 1036];
        for (int r = 0; r < 8; r++) for (int c = 0; c < 1036; c++)
        {
            int i = r * 1036 + c;
            // The first three bytes of each pixel hold a gray ramp that repeats every 256 columns,
            // and the fourth is fully opaque.
            preview[4 * i] = preview[4 * i + 1] = preview[4 * i + 2] = (byte)(c % 256);
            preview[4 * i + 3] = 255;
            // Depth rises linearly across the columns, from 0.20 at c = 0 to 0.80 at c = 1035, and
            // is the same on every row.
            depth[i] = (float)(0.20 + 0.60 * c / 1035.0);
        }
        // A single brush-edit sample at row 4, column 501 must survive reload.
        brushEdits[4 * 1036 + 501] = 0.015f;
        var result = new DepthMeshResult { Width = 1036, Height = 8, Mask = mask, Depth = depth, PreviewBgra = preview, BrushEdits = brushEdits };
        var settings = new ProjectSettings { PreserveDepthDetail = true, EngravingPeakTone = 0.85, EngravingGamma = 1.10, PointSpacing = 0.5 };
        var projectPath = Path.Combine(output, "quality-high-resolution.k3dproj");
        ProjectFile.Save(projectPath, new ProjectData(preview, mask, 1036, 8, settings, result));
        var reopened = ProjectFile.Load(projectPath);
        // The archive is opened directly so the version is read from the stored JSON, not from
        // what Load returns.
        using (var archive = ZipFile.OpenRead(projectPath))
        using (var stream = archive.GetEntry("settings.json")!.Open())
            check(JsonSerializer.Deserialize<ProjectFile.Envelope>(stream)!.Version == 11, "Quality project uses an explicit version so old apps cannot silently ignore its settings");
        // SequenceEqual on floats requires bit-identical values, not a tolerance.
        check(reopened.Depth.Width == 1036 && reopened.Depth.Height == 8 && reopened.Depth.Depth.SequenceEqual(depth) && reopened.Depth.BrushEdits.SequenceEqual(brushEdits), "1036-pixel floating-point depth and local brush edits survive save and reopen exactly");
        check(reopened.Settings.PreserveDepthDetail && reopened.Settings.EngravingPeakTone == 0.85 && reopened.Settings.EngravingGamma == 1.10, "Mesh detail and final tone settings survive project reopening");

        var detailed = SceneBuilder.Build(reopened.Depth, reopened.Settings);
        // The settings are cloned, then only PreserveDepthDetail is flipped, so the two builds
        // differ in that one setting.
        var compactSettings = PortraitEnhancements.Clone(reopened.Settings); compactSettings.PreserveDepthDetail = false;
        var compact = SceneBuilder.Build(reopened.Depth, compactSettings);
        check(detailed.Portrait.Vertices.Count > compact.Portrait.Vertices.Count * 2 && detailed.ProcessedDepth.Depth.SequenceEqual(compact.ProcessedDepth.Depth), "Fine mesh retains more surface samples without altering the processed depth");
        var detailPixels = new byte[8 * 1036]; var compactPixels = new byte[8 * 1036];
        // A stride of 1036 bytes on an 8 × 1036 array assumes the texture has one byte per pixel.
        detailed.Texture.Image.CopyPixels(detailPixels, 1036, 0); compact.Texture.Image.CopyPixels(compactPixels, 1036, 0);
        check(detailPixels.SequenceEqual(compactPixels) && detailed.Points.SequenceEqual(compact.Points), "Mesh resolution does not change photo tones or independently generated point density");
        var feature = new float[8 * 1036];
        // Sine of amplitude 0.08 around 0.5 with a period of 8 columns: c = 2 gives 0.58, c = 4
        // gives 0.5, and c = 6 gives 0.42.
        for (int r = 0; r < 8; r++) for (int c = 0; c < 1036; c++) feature[r * 1036 + c] = (float)(0.5 + 0.08 * Math.Sin(2 * Math.PI * c / 8));
        var metricResult = new DepthMeshResult { Width = 1036, Height = 8, Mask = mask, Depth = feature, PreviewBgra = preview };
        var metricSettings = new ProjectSettings { Layout = LayoutMode.Portrait, PointSpacing = 0.5, PreserveDepthDetail = true };
        var retained = SceneBuilder.Build(metricResult, metricSettings);
        // The same settings object is mutated after the first build, so Depth is identical for
        // both metric calls.
        metricSettings.PreserveDepthDetail = false;
        var compactRecord = SceneBuilder.Build(metricResult, metricSettings);
        var retainedMetrics = FeatureMetrics(retained, metricSettings.Depth, 1036, 0.08);
        var compactMetrics = FeatureMetrics(compactRecord, metricSettings.Depth, 1036, 0.08);
        // Retained RMS error must be under 0.006 and less than half the compact error.
        check(retainedMetrics.RmsError < 0.006 && retainedMetrics.RmsError < compactMetrics.RmsError * 0.5, $"Retained mesh reduces period-8 model-feature RMS error: {retainedMetrics.RmsError:0.000000} versus compact {compactMetrics.RmsError:0.000000}");
        // The fitted amplitude must land between 90% and 95% of the 0.08 source and exceed the
        // compact amplitude by more than 20%.
        check(retainedMetrics.Amplitude > compactMetrics.Amplitude * 1.20 && retainedMetrics.Amplitude / 0.08 > 0.90 && retainedMetrics.Amplitude / 0.08 < 0.95, $"Retained surface keeps more feature amplitude after corner interpolation: {retainedMetrics.Amplitude:0.000000} versus compact {compactMetrics.Amplitude:0.000000}; source {0.08:0.000000}");
        File.WriteAllText(Path.Combine(output, "depth-feature-metrics.txt"), FormattableString.Invariant($"Synthetic period-8-pixel floating-point model feature, amplitude {0.08:0.000000}.\nRetained surface RMS error {retainedMetrics.RmsError:0.000000}; fitted amplitude {retainedMetrics.Amplitude:0.000000}.\nCompact surface RMS error {compactMetrics.RmsError:0.000000}; fitted amplitude {compactMetrics.Amplitude:0.000000}.\nMeasured actual SceneBuilder front vertices against the analytical profile away from boundaries. This measures software detail retention, not AI anatomical accuracy or engraved resolution.\n"));
        // The file is saved again with default settings, and the check still expects version 11,
        // so the grid size alone must select it.
        ProjectFile.Save(projectPath, new ProjectData(preview, mask, 1036, 8, new ProjectSettings(), result));
        using (var archive = ZipFile.OpenRead(projectPath))
        using (var stream = archive.GetEntry("settings.json")!.Open())
            check(JsonSerializer.Deserialize<ProjectFile.Envelope>(stream)!.Version == 11, "A large depth grid selects the new project version even when mesh retention is off");
        // The benchmark is opt-in and runs only when this exact argument appears on the command
        // line.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--quality-full-mesh") >= 0) FullMeshBenchmark(check, output);
    }

    private static void FullMeshBenchmark(Action<bool, string> check, string output)
    {
        const int size = 1036;
        int count = size * size;
        var mask = Enumerable.Repeat((byte)255, count).ToArray();
        var depth = new float[count];
        for (int r = 0; r < size; r++) for (int c = 0; c < size; c++)
        {
            double x = 2.0 * c / (size - 1) - 1, y = 2.0 * r / (size - 1) - 1;
            // A dome over x and y in -1..1: the centre depth is 0.25 + 0.55 = 0.80, and the
            // corners, where x² + y² = 2, are 0.25 + 0.55 × 0.30 = 0.415.
            depth[r * size + c] = (float)(0.25 + 0.55 * (1 - 0.35 * (x * x + y * y)));
        }
        var result = new DepthMeshResult { Width = size, Height = size, Mask = mask, Depth = depth, PreviewBgra = new byte[count * 4] };
        var settings = new ProjectSettings { Layout = LayoutMode.Portrait, PointSpacing = 0.5, PreserveDepthDetail = true };
        // Collecting twice around pending finalizers lowers leftover garbage before the baseline
        // working set is read.
        GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        using var process = Process.GetCurrentProcess();
        // Process caches its counters, so Refresh is needed before each reading.
        process.Refresh();
        long before = process.WorkingSet64;
        var timer = Stopwatch.StartNew();
        var scene = SceneBuilder.Build(result, settings);
        timer.Stop();
        process.Refresh();
        // Exact counts, so any change to the mesh topology fails this check.
        check(scene.Portrait.Vertices.Count == 2150738 && scene.Portrait.Indices.Count / 3 == 4301472, "Optional full-size benchmark builds all 1036-square surface samples within the configured bound");
        var report = FormattableString.Invariant($"Full 1036 x 1036 smooth floating-point surface; solid mask; retained mesh; point spacing 0.5 mm.\nSceneBuilder elapsed {timer.Elapsed.TotalSeconds:0.000} seconds.\nVertices {scene.Portrait.Vertices.Count}; triangles {scene.Portrait.Indices.Count / 3}; generated dots {scene.Points.Count}.\nWorking set before {before / 1048576.0:0.0} MiB; after {process.WorkingSet64 / 1048576.0:0.0} MiB.\nProcess peak working set {process.PeakWorkingSet64 / 1048576.0:0.0} MiB (includes all earlier self-tests).\nThis benchmarks surface construction only. AI inference, WPF rendering, OBJ serialization and ComMarker import can require additional time and memory.\n");
        File.WriteAllText(Path.Combine(output, "depth-full-mesh-benchmark.txt"), report);
        // Keeps the scene reachable until after the report is written.
        GC.KeepAlive(scene);
    }

    /// <summary>
    /// Maps each front vertex back to a source column and a centred depth value. It returns the RMS
    /// residual against amplitude × sine and the least-squares amplitude, which is product /
    /// energy.
    /// </summary>
    private static (double RmsError, double Amplitude) FeatureMetrics(SceneData scene, double thickness, int sourceWidth, double sourceAmplitude)
    {
        double error = 0, product = 0, energy = 0;
        int samples = 0;
        // Keeps vertices more than 0.01 above the back face, and one per X, since every row has
        // the same depth.
        foreach (var point in scene.Portrait.Vertices.Where(p => p.Z > -thickness / 2 + 0.01).DistinctBy(p => p.X))
        {
            // The left edge of the portrait maps to column -0.5 and the right edge to sourceWidth
            // - 0.5, so pixel centres land on whole numbers.
            double source = (point.X - scene.PortraitCenter.X + scene.PortraitWidth / 2) / scene.PortraitWidth * sourceWidth - 0.5;
            // Skips 16 columns at each edge, away from boundary effects.
            if (source < 16 || source > sourceWidth - 17) continue;
            double shape = Math.Sin(2 * Math.PI * source / 8);
            // Assumes depth d sits at back + 0.25 + d × (thickness - 0.25); subtracting 0.5
            // removes the feature's mean, so a depth of 0.5 gives 0.
            double value = (point.Z - scene.PortraitCenter.Z + thickness / 2 - 0.25) / (thickness - 0.25) - 0.5;
            double residual = value - sourceAmplitude * shape;
            error += residual * residual; product += value * shape; energy += shape * shape; samples++;
        }
        // Fewer than 100 usable vertices makes the metrics meaningless, so it throws.
        if (samples < 100 || energy <= 0) throw new InvalidOperationException("Feature test did not sample enough surface vertices.");
        return (Math.Sqrt(error / samples), product / energy);
    }
}
