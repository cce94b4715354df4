/*
 * Adds a bounded relief derived from photo tones to a depth map. Apply turns the luma into a
 * masked band-pass signal, the difference of a tight and a wide Gaussian blur, and hands it to
 * DepthEditing.Apply. Blur supplies the separable Gaussian passes.
 */
namespace TalmeLor;

/// <summary>Finite photographic depth cue: the difference between a tight luminance blur and a much
/// wider blur emphasizes real subject/background tone changes without changing the source photo.</summary>
public static class PhotoDepthDetail
{
    /// <summary>
    /// amountMm must lie between 0 and 0.6 and portraitDepthMm must be positive and finite. The
    /// per-pixel detail is expressed as a fraction of the portrait depth, so that times
    /// portraitDepthMm it never exceeds amountMm.
    /// </summary>
    public static DepthMeshResult Apply(DepthMeshResult model, double amountMm, double portraitDepthMm)
    {
        if (!double.IsFinite(amountMm) || amountMm < 0 || amountMm > .6 || !double.IsFinite(portraitDepthMm) || portraitDepthMm <= 0)
            throw new ArgumentException("Invalid photo detail relief depth.");
        if (amountMm == 0) return model;
        var luma = model.Luma;
        if (luma == null || luma.Length != model.Depth.Length)
            throw new InvalidOperationException("Photo tones are needed for photo detail relief. Load the source photo again.");
        int w = model.Width, h = model.Height, count = w * h;
        var value = new float[count]; var mask = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (!float.IsFinite(luma[i])) throw new ArgumentException("Invalid photo tone.");
            // A pixel counts as subject only when its mask value is 128 or more. Background luma
            // is zeroed so it cannot add to the blurs.
            mask[i] = model.Mask[i] >= 128 ? 1 : 0;
            value[i] = Math.Clamp(luma[i], 0, 1) * mask[i];
        }
        // The blur widths scale with the larger image side relative to 512 pixels. At 64 pixels
        // the scale is 0.125, so the floors apply: tight 0.4 and wide 1. At 1024 pixels they
        // become 1.6 and 12.
        double sigmaScale = Math.Max(w, h) / 512.0;
        var tight = Blur(value, w, h, Math.Max(.4, .8 * sigmaScale)); var tightMask = Blur(mask, w, h, Math.Max(.4, .8 * sigmaScale));
        var wide = Blur(value, w, h, Math.Max(1, 6 * sigmaScale)); var wideMask = Blur(mask, w, h, Math.Max(1, 6 * sigmaScale));
        var detail = new float[count];
        for (int i = 0; i < count; i++)
        {
            if (mask[i] <= 0) continue;
            // Dividing each blurred luma by the blurred mask gives averages over subject pixels
            // only, so a uniform subject yields zero response at a cutout edge.
            double response = tight[i] / Math.Max(1e-6, tightMask[i]) - wide[i] / Math.Max(1e-6, wideMask[i]);
            // tanh softly limits the response to ±1. For example, with 0.3 mm on 6 mm the scale is
            // 0.05, and a response of 0.12 gives tanh(1)·0.05 ≈ 0.0381, or about 0.228 mm.
            detail[i] = (float)(Math.Tanh(response / .12) * Math.Min(amountMm / portraitDepthMm, 1));
        }
        return DepthEditing.Apply(model, detail);
    }

    static float[] Blur(float[] input, int w, int h, double sigma)
    {
        // Separable Gaussian with radius ceil(3σ), so σ 0.4 gives radius 2. The kernel is
        // normalized to sum to one, and samples past the border repeat the edge pixel.
        int r = (int)Math.Ceiling(sigma * 3);
        var kernel = new double[2 * r + 1]; double sum = 0;
        for (int i = -r; i <= r; i++) { kernel[i + r] = Math.Exp(-i * i / (2 * sigma * sigma)); sum += kernel[i + r]; }
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
        var horizontal = new float[input.Length]; var output = new float[input.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double total = 0;
                for (int k = -r; k <= r; k++) total += input[y * w + Math.Clamp(x + k, 0, w - 1)] * kernel[k + r];
                horizontal[y * w + x] = (float)total;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double total = 0;
                for (int k = -r; k <= r; k++) total += horizontal[Math.Clamp(y + k, 0, h - 1) * w + x] * kernel[k + r];
                output[y * w + x] = (float)total;
            }
        return output;
    }
}
