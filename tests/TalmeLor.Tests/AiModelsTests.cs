using System.Text;
using TalmeLor;
using Xunit;

namespace TalmeLor.Tests;

/// <summary>
/// AI Remove Background, Generate depth and the model options, run on the CPU through a tiny ONNX
/// model written here (the real weights are not shipped). The per-user folder is redirected with
/// XDG_DATA_HOME, so this class shares the "LocalAppData" collection with any test that sets it.
/// </summary>
[Collection("LocalAppData")]
public sealed class AiModelsTests : IDisposable
{
    readonly string _home = Directory.CreateTempSubdirectory("TalmeLor-ai-").FullName;
    readonly string? _oldHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AiModelsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        // Never write into a real user profile (the redirection works on Linux only).
        Assert.StartsWith(_home, TrialModels.DataDirectory);
    }

    public void Dispose() { TrialModels.DiagnosticOptions = null; Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldHome); Directory.Delete(_home, true); }

    [Fact]
    public void RemoveBackgroundFollowsTheModelAndKeepsTransparency()
    {
        var error = Assert.Throws<FileNotFoundException>(() => BackgroundModel.Remove(Photo(16, 8, out _), 16, 8));
        Assert.Contains("u2net.onnx", error.Message);

        var model = Path.Combine(_home, "tiny.onnx"); File.WriteAllBytes(model, TinyModel());
        BackgroundModel.SelectModel(model);
        var pixels = Photo(16, 8, out _); pixels[(3 * 16 + 15) * 4 + 3] = 0;
        var matte = BackgroundModel.Remove(pixels, 16, 8);

        Assert.Equal(16 * 8, matte.Length);
        Assert.Equal(0, matte[3 * 16]);          // dark left edge: the model's lowest output
        Assert.InRange(matte[2 * 16 + 15], 250, 255);   // bright right edge: its highest output
        Assert.Equal(0, matte[3 * 16 + 15]);     // already transparent, stays transparent
    }

    [Fact]
    public void GenerateDepthUsesTheExistingModelElseTheBuiltInRelief()
    {
        var models = Path.Combine(AppContext.BaseDirectory, "Models"); var file = Path.Combine(models, AiDepthEstimator.ModelFileName);
        var pixels = Photo(40, 30, out var mask);
        Directory.CreateDirectory(models); File.WriteAllBytes(file, TinyModel());
        try
        {
            var depth = AiDepthEstimator.Estimate(pixels, mask, 40, 30, "Standard", .5, .5, out var backend);
            Assert.StartsWith("Existing offline depth model — ", backend);
            Assert.Equal((40, 30), (depth.Width, depth.Height));
            // The tiny model is the mean of the input channels: brighter is nearer, left to right.
            Assert.True(depth.Depth[15 * 40 + 5] < depth.Depth[15 * 40 + 20] && depth.Depth[15 * 40 + 20] < depth.Depth[15 * 40 + 34]);
            Assert.Equal(0f, depth.Depth[0]); Assert.Equal(0, depth.Mask[0]);
        }
        finally { File.Delete(file); }

        TrialModels.DiagnosticOptions = new TrialModelOptions("da3-mono");
        var relief = AiDepthEstimator.Estimate(pixels, mask, 40, 30, "Standard", .5, .5, out var fallback);
        Assert.StartsWith("Trial depth model failed: ", fallback);
        Assert.EndsWith("Fallback: Built-in relief (no AI depth model found)", fallback);
        var expected = DepthMeshGenerator.Generate(pixels, mask, 40, 30, "Standard", .5, .5);
        Assert.Equal(expected.Depth, relief.Depth);
    }

    [Fact]
    public void ModelOptionsFallBackToDefaults()
    {
        Assert.Equal(new TrialModelOptions("existing", "existing", 518, true), new TrialModelOptions("da3", "u2net", 1024, true).Validated());
        Assert.Equal(new TrialModelOptions(), TrialModels.Load());
        var file = Path.Combine(TrialModels.DataDirectory, "ai-model-options.json");
        TrialModels.Save(new TrialModelOptions("da3-mono", "birefnet-portrait", 728, true));
        Assert.Equal(new TrialModelOptions("da3-mono", "birefnet-portrait", 728, true), TrialModels.Load());
        File.WriteAllText(file, "{\"Depth\":\"midas\",\"Background\":\"birefnet-general\",\"DepthSize\":1036}");
        Assert.Equal(new TrialModelOptions("existing", "birefnet-general", 1036), TrialModels.Load());
        File.WriteAllText(file, "{\"Depth\":");
        Assert.Equal(new TrialModelOptions(), TrialModels.Load());
    }

    [Fact]
    public void DepthInputAndImport()
    {
        // Black then white; the white pixel is excluded, so it counts as the light gray 0.92.
        Assert.Equal(.46, AiDepthEstimator.SampleInput([0, 0, 0, 255, 255, 255, 255, 255], [255, 0], 2, 1, .5, 0, 2), 9);

        // A 10×10 ramp; the last row is background with a far larger value that must not widen the range.
        var raw = Enumerable.Range(0, 100).Select(i => i < 90 ? (float)i : 1000f).ToArray();
        var mask = Enumerable.Range(0, 100).Select(i => i < 90 ? (byte)255 : (byte)0).ToArray();
        var depth = AiDepthEstimator.BuildDepthResult(mask, 10, 10, "High Detail", raw, 10, 10);
        // 90 subject cells: low = sorted[1] = 1, high = sorted[88] = 88.
        Assert.Equal((45 - 1) / 87.0, depth.Depth[45], 6);
        Assert.Equal(0f, depth.Depth[0]); Assert.Equal(1f, depth.Depth[89]); Assert.Equal(0f, depth.Depth[95]);
        Assert.True(depth.Depth.Take(89).Zip(depth.Depth.Skip(1).Take(88)).All(p => p.First <= p.Second));
        Assert.Equal(mask, depth.Mask);
    }

    /// <summary>A horizontal ramp from dark to bright, opaque; the mask leaves out the first row.</summary>
    static byte[] Photo(int w, int h, out byte[] mask)
    {
        var pixels = new byte[w * h * 4]; mask = new byte[w * h];
        for (int i = 0; i < w * h; i++)
        {
            pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = (byte)(255 * (i % w) / (w - 1)); pixels[i * 4 + 3] = 255;
            mask[i] = i < w ? (byte)0 : (byte)255;
        }
        return pixels;
    }

    /// <summary>
    /// ONNX (opset 13) with one node: y = ReduceMean(x, axes=[1], keepdims=1), x float [1,3,h,w],
    /// so the output is [1,1,h,w] and follows the photo. Written with a minimal protobuf encoder.
    /// </summary>
    static byte[] TinyModel()
    {
        byte[] Dim(object v) => Msg(1, v is string s ? Str(2, s) : Int(1, (int)v));
        var tensor = Msg(1, [.. Int(1, 1), .. Msg(2, [.. Dim(1), .. Dim(3), .. Dim("h"), .. Dim("w")])]);
        var node = Cat(Str(1, "x"), Str(2, "y"), Str(4, "ReduceMean"),
            Msg(5, [.. Str(1, "axes"), .. Int(8, 1), .. Int(20, 7)]), Msg(5, [.. Str(1, "keepdims"), .. Int(3, 1), .. Int(20, 2)]));
        var graph = Cat(Msg(1, node), Str(2, "tiny"), Msg(11, [.. Str(1, "x"), .. Msg(2, tensor)]), Msg(12, [.. Str(1, "y"), .. Msg(2, Msg(1, Int(1, 1)))]));
        return Cat(Int(1, 7), Msg(8, Int(2, 13)), Msg(7, graph));
    }

    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] Int(int field, long value) => Cat(Varint((ulong)field << 3), Varint((ulong)value));
    static byte[] Str(int field, string value) => Msg(field, Encoding.UTF8.GetBytes(value));
    static byte[] Msg(int field, byte[] body) => Cat(Varint((ulong)field << 3 | 2), Varint((ulong)body.Length), body);
    static byte[] Varint(ulong v) { var b = new List<byte>(); for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80)); b.Add((byte)v); return [.. b]; }
}
