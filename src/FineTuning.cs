namespace TalmeLor;

/// <summary>
/// The depth pass of a build: spike repair, edge-preserving smoothing, reversal and the portrait
/// depth curve, in that order. Only pixels inside the cut-out are read or changed, and the input
/// model is never written.
/// </summary>
public static class FineTuning
{
    public static DepthMeshResult Depth(DepthMeshResult model, ProjectSettings s)
    {
        int w = model.Width, h = model.Height;
        var mask = model.Mask;
        var depth = (float[])model.Depth.Clone();
        if (s.RepairDepthSpikes)
        {
            // A value further than 0.04 from the median of its masked 3×3 neighbourhood is a spike.
            // On a plane the median equals the centre, so gradients and coherent steps are kept.
            var source = (float[])depth.Clone(); var values = new List<float>(9);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x; if (mask[i] < 128) continue;
                    values.Clear();
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++)
                            if (mask[yy * w + xx] >= 128) values.Add(source[yy * w + xx]);
                    values.Sort();
                    int n = values.Count;
                    float median = n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2;
                    if (Math.Abs(source[i] - median) > .04) depth[i] = median;
                }
        }
        for (int pass = 0; pass < s.DepthSmoothing; pass++)
        {
            // Bilateral 3×3: a spatial Gaussian (sigma 1 pixel) times a range Gaussian (sigma 0.05),
            // so ripples are averaged away while large depth boundaries stay sharp.
            var source = (float[])depth.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x; if (mask[i] < 128) continue;
                    double sum = 0, weights = 0;
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++)
                        {
                            int j = yy * w + xx; if (mask[j] < 128) continue;
                            double delta = source[j] - source[i];
                            double weight = Math.Exp(-((xx - x) * (xx - x) + (yy - y) * (yy - y)) / 2.0) * Math.Exp(-delta * delta / (2 * .05 * .05));
                            sum += weight * source[j]; weights += weight;
                        }
                    depth[i] = (float)(sum / weights);
                }
        }
        // Neutral shaping is skipped, so older projects stay bit-identical.
        bool shape = s.DepthGamma != 1 || s.DepthFar != 0 || s.DepthNear != 1 || s.DepthCurve != 0;
        for (int i = 0; i < depth.Length; i++)
        {
            if (mask[i] < 128) continue;
            if (s.InvertDepth) depth[i] = 1 - depth[i];
            if (shape) depth[i] = PortraitStudio.Shape(depth[i], s);
        }
        var bgra = new byte[depth.Length * 4];
        for (int i = 0; i < depth.Length; i++) { byte v = (byte)Math.Round(depth[i] * 255); bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = v; bgra[i * 4 + 3] = mask[i]; }
        return new() { Width = w, Height = h, Depth = depth, Mask = mask, PreviewBgra = bgra, Luma = model.Luma, PhotoLuma = model.PhotoLuma, PhotoMask = model.PhotoMask, PhotoWidth = model.PhotoWidth, PhotoHeight = model.PhotoHeight, BrushEdits = model.BrushEdits };
    }
}
