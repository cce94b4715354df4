using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TalmeLor;

/// <summary>AI depth for "Generate depth": the selected trial model, else the existing offline model, else the built-in relief.</summary>
public static class AiDepthEstimator
{
    /// <summary>The existing offline depth model, looked up in the Models folder beside the app.</summary>
    internal const string ModelFileName = "depth_anything_v2_small.onnx";
    const int InputSize = 518;

    /// <summary>
    /// Runs synchronously; the caller wraps it in Task.Run. Pixels are BGRA, the mask one byte per
    /// pixel. A failed AI attempt never aborts: its message is kept as a prefix of the backend text,
    /// the way BackgroundModel.RemoveSelected reports its fallback.
    /// </summary>
    public static DepthMeshResult Estimate(byte[] bgra, byte[] mask, int width, int height, string detail, double portraitDepth, double fineDepth, out string backend)
    {
        var options = TrialModels.Load(); string prefix = "";
        // The mask replaces the alpha, so PrepareRgb blends cut-out pixels over the same light
        // gray as SampleInput.
        var pixels = (byte[])bgra.Clone(); for (int i = 0; i < mask.Length; i++) pixels[i * 4 + 3] = mask[i];
        if (options.Depth == "da3-mono")
            try
            {
                var model = TrialModels.Get("da3-mono");
                var map = QualityInference.Run(TrialModels.VerifiedPath(model), model, pixels, width, height, options.DepthSize, options.ForceCpu);
                var result = BuildDepthResult(mask, width, height, detail, map.Values, map.Width, map.Height);
                backend = map.Backend; return result;
            }
            catch (Exception ex) { prefix = "Trial depth model failed: " + ex.Message + " Fallback: "; }
        var path = Path.Combine(AppContext.BaseDirectory, "Models", ModelFileName);
        if (File.Exists(path))
            try
            {
                var map = RunExisting(path, pixels, width, height, options.ForceCpu);
                var result = BuildDepthResult(mask, width, height, detail, map.Values, map.Width, map.Height);
                backend = prefix + map.Backend; return result;
            }
            catch (Exception ex) { prefix += "Existing depth model failed: " + ex.Message + " Fallback: "; }
        backend = prefix + (File.Exists(path) ? "Built-in relief" : "Built-in relief (no AI depth model found)");
        return DepthMeshGenerator.Generate(bgra, mask, width, height, detail, portraitDepth, fineDepth);
    }

    /// <summary>
    /// One channel (BGRA byte offset: 2 = R, 1 = G, 0 = B) in 0..1, sampled bilinearly at clamped
    /// coordinates. Excluded or partly covered pixels are blended over light gray 0.92, so cut-out
    /// areas never feed black or background colour to the model.
    /// </summary>
    public static double SampleInput(byte[] bgra, byte[] mask, int width, int height, double x, double y, int channel) =>
        Bilinear(i => bgra[i * 4 + channel] / 255.0 * (mask[i] / 255.0) + 0.92 * (1 - mask[i] / 255.0), width, height, x, y);

    /// <summary>
    /// Imports a raw model map onto the DepthQuality grid without any blur. Subject cells are
    /// normalised between the 2nd and 98th percentile of their model values; the direction is kept
    /// (larger model value = nearer), so models that output distance are inverted before this.
    /// </summary>
    public static DepthMeshResult BuildDepthResult(byte[] mask, int width, int height, string detail, float[] raw, int rawWidth, int rawHeight)
    {
        if (mask.Length != checked(width * height) || raw.Length != checked(rawWidth * rawHeight)) throw new ArgumentException("Mask or depth map does not match its dimensions.");
        ModelPixels.ValidateMap(raw, rawWidth, rawHeight);
        var (gw, gh) = DepthQuality.GridSize(width, height, rawWidth, rawHeight, detail);
        var values = new double[gw * gh]; var cells = new byte[gw * gh];
        for (int gy = 0; gy < gh; gy++)
            for (int gx = 0; gx < gw; gx++)
            {
                // Pixel-centre aligned: when the grid equals the raw size this is the exact raw value.
                int i = gy * gw + gx;
                values[i] = Bilinear(j => raw[j], rawWidth, rawHeight, (gx + .5) * rawWidth / gw - .5, (gy + .5) * rawHeight / gh - .5);
                // The same 50 percent coverage rule as PortraitPoints.MeshGrid.
                cells[i] = Bilinear(j => mask[j] / 255.0, width, height, (gx + .5) * width / gw - .5, (gy + .5) * height / gh - .5) >= .5 ? (byte)255 : (byte)0;
            }
        var sorted = values.Where((_, i) => cells[i] != 0).ToArray();
        if (sorted.Length == 0) sorted = (double[])values.Clone();
        Array.Sort(sorted);
        double low = sorted[(int)(sorted.Length * 0.02)], high = sorted[(int)(sorted.Length * 0.98)];
        if (high - low < 1e-6) { low = sorted[0]; high = sorted[^1]; }
        var depth = new float[gw * gh]; var preview = new byte[gw * gh * 4];
        for (int i = 0; i < depth.Length; i++)
        {
            if (cells[i] == 0) continue;
            // A flat map gives the subject a uniform middle depth.
            depth[i] = high - low < 1e-6 ? .5f : (float)Math.Clamp((values[i] - low) / (high - low), 0, 1);
            byte g = (byte)Math.Round(depth[i] * 255);
            preview[i * 4] = g; preview[i * 4 + 1] = g; preview[i * 4 + 2] = g; preview[i * 4 + 3] = 255;
        }
        // Luma and the Photo* fields are filled by the main window after every new model.
        return new DepthMeshResult { Width = gw, Height = gh, Depth = depth, Mask = cells, PreviewBgra = preview };
    }

    static double Bilinear(Func<int, double> at, int w, int h, double x, double y)
    {
        x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
        int x0 = (int)x, y0 = (int)y, x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1);
        double tx = x - x0, ty = y - y0;
        return (at(y0 * w + x0) * (1 - tx) + at(y0 * w + x1) * tx) * (1 - ty) + (at(y1 * w + x0) * (1 - tx) + at(y1 * w + x1) * tx) * ty;
    }

    /// <summary>
    /// The existing model takes a 518 square RGB tensor with ImageNet mean and std and returns
    /// relative depth (larger = nearer) in its last two dimensions. DirectML first, then the CPU.
    /// </summary>
    static ModelMap RunExisting(string path, byte[] pixels, int width, int height, bool cpu)
    {
        var input = new DenseTensor<float>(ModelPixels.PrepareRgb(pixels, width, height, InputSize), [1, 3, InputSize, InputSize]);
        if (cpu) return RunOnce(path, input, false);
        try { return RunOnce(path, input, true); }
        catch { return RunOnce(path, input, false); }
    }

    static ModelMap RunOnce(string path, DenseTensor<float> input, bool gpu)
    {
        // Memory pattern is disabled and execution is sequential, as the DirectML provider requires.
        using var options = new SessionOptions { EnableMemoryPattern = false, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        if (gpu) options.AppendExecutionProvider_DML();
        using var session = new InferenceSession(path, options);
        using var results = session.Run([NamedOnnxValue.CreateFromTensor(session.InputMetadata.Keys.First(), input)]);
        var tensor = results.First().AsTensor<float>();
        var dimensions = tensor.Dimensions.ToArray();
        if (dimensions.Length < 2) throw new InvalidDataException("Unexpected model output dimensions.");
        return new ModelMap(tensor.ToArray(), dimensions[^1], dimensions[^2], "Existing offline depth model — " + (gpu ? "DirectML" : "CPU"));
    }
}
