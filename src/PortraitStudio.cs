/*
 * Holds the portrait studio's setting checks and per-pixel helpers: validation, the depth shaping
 * curve, halftone thresholds for the ordered and stochastic point patterns, automatic tone
 * estimates from a masked BGRA photo, a 16-bit depth preview and PNG saving.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalmeLor;

public static class PortraitStudio
{
    /// <summary>
    /// Display names indexed by PointPattern: 0 is the error-diffusion path in point generation, 1
    /// the Bayer threshold and 2 the hashed threshold in DotThreshold.
    /// </summary>
    public static readonly string[] Patterns = { "Fine diffusion", "Ordered dots", "Stochastic dots" };

    /// <summary>
    /// Runs the enhancement and tone-quality checks first, then the range checks, where
    /// double.IsFinite rejects NaN and infinities. The DepthNear floor of .6 and DepthFar ceiling
    /// of .4 keep Shape's divisor at least .2.
    /// </summary>
    public static void Validate(ProjectSettings s)
    {
        PortraitEnhancements.Validate(s);
        PortraitToneQuality.Validate(s);
        if (!double.IsFinite(s.PhotoDetailMm) || s.PhotoDetailMm < 0 || s.PhotoDetailMm > .6) throw new InvalidDataException("Invalid photo detail relief.");
        foreach (var (v, low, high) in new[] { (s.DepthGamma, .4, 2.5), (s.DepthNear, .6, 1), (s.DepthFar, 0, .4), (s.DepthCurve, -1, 1), (s.ToneCutoff, 0, .4) })
            if (!double.IsFinite(v) || v < low || v > high) throw new InvalidDataException("Invalid portrait studio setting.");
        if (s.PointPattern < 0 || s.PointPattern > 2) throw new InvalidDataException("Invalid point pattern.");
    }
    /// <summary>
    /// Normalizes a depth between DepthFar and DepthNear to 0..1 and applies gamma. It then blends
    /// by |DepthCurve| toward an S-curve when DepthCurve is positive, or toward its inverse when
    /// negative. With gamma 1, x = .25 becomes .156 at DepthCurve 1 and .4375 at -1, and x = .5
    /// stays .5 either way.
    /// </summary>
    public static float Shape(float value, ProjectSettings s)
    {
        double x = Math.Clamp((value - s.DepthFar) / (s.DepthNear - s.DepthFar), 0, 1);
        x = Math.Pow(x, 1 / s.DepthGamma);
        double curved = s.DepthCurve >= 0 ? x * x * (3 - 2 * x) : .5 + 4 * Math.Pow(x - .5, 3);
        return (float)(x + Math.Abs(s.DepthCurve) * (curved - x));
    }

    /// <summary>
    /// Returns a per-cell threshold in (0, 1). Pattern 1 interleaves three low bits of x and y into
    /// a 0..63 Bayer index, with the lowest coordinate bits landing most significant, and centres
    /// it in its 1/64 bin. Other patterns hash the coordinates with unsigned shifts, so thresholds
    /// look random yet repeat exactly for the same cell.
    /// </summary>
    public static double DotThreshold(int x, int y, int pattern)
    {
        if (pattern == 1) // Bayer 8x8, midpoint-centered across [0,1).
        {
            int index = 0;
            for (int bit = 0; bit < 3; bit++) index = (index << 2) | (((x >> bit) & 1) ^ ((y >> bit) & 1)) << 1 | ((y >> bit) & 1);
            return (index + .5) / 64;
        }
        int h = unchecked(x * (int)0x9E3779B9 ^ y * (int)0x85EBCA6B ^ (int)0xC2B2AE35);
        int mixed = unchecked((h ^ (h >>> 16)) * 0x7FEB352D);
        int g = unchecked((mixed ^ (mixed >>> 15)) * (int)0x846CA68B);
        uint u = (uint)(g ^ (g >>> 16));
        return (u + .5) / 4_294_967_296;
    }

    /// <summary>
    /// Builds a 256-bin Rec. 709 luma histogram of pixels whose mask is at least 128. Black is the
    /// 1st percentile capped at .2 and white the 99th percentile floored at .75, and a spread under
    /// .08 returns the neutral (0, 1, 1). Gamma makes .55^gamma equal the median's position between
    /// black and white: black .1, white .9 and median .5 give ln .5 / ln .55 ≈ 1.16, clamped to
    /// .7..1.8.
    /// </summary>
    public static (double PhotoBlackLift, double PhotoHighlightBrilliance, double PhotoGamma) AutoTone(byte[] bgra, byte[] mask)
    {
        long count = 0; var histogram = new long[256];
        for (int i = 0; i < mask.Length; i++) if (mask[i] >= 128)
        {
            int c = i * 4; int l = (int)Math.Round(.0722 * bgra[c] + .7152 * bgra[c + 1] + .2126 * bgra[c + 2]);
            histogram[l]++; count++;
        }
        if (count == 0) throw new InvalidOperationException("Restore part of the subject before using Auto Tune.");
        // Returns the first bin whose cumulative count reaches count × q, but at least one pixel,
        // as a 0..1 value.
        double Quantile(double q) { long sum = 0; for (int v = 0; v < 256; v++) { sum += histogram[v]; if (sum >= Math.Max(1, count * q)) return v / 255.0; } return 1; }
        double black = Math.Min(.2, Quantile(.01)), white = Math.Max(.75, Quantile(.99));
        double spread = Quantile(.99) - Quantile(.01);
        if (spread < .08) return (0, 1, 1);
        double middle = Quantile(.5);
        double gamma = Math.Clamp(Math.Log(Math.Clamp((middle - black) / (white - black), .05, .95)) / Math.Log(.55), .7, 1.8);
        return (black, white, gamma);
    }

    public static BitmapSource DepthImage(DepthMeshResult model)
    {
        var values = new ushort[model.Depth.Length];
        // Masked-out pixels become 0, and depth is clamped and scaled to the full 16-bit range,
        // two bytes per pixel.
        for (int i = 0; i < values.Length; i++) values[i] = model.Mask[i] >= 128 ? (ushort)Math.Round(Math.Clamp(model.Depth[i], 0f, 1f) * 65535) : (ushort)0;
        var b = BitmapSource.Create(model.Width, model.Height, 96, 96, PixelFormats.Gray16, null, values, model.Width * 2);
        // Freezing makes the bitmap immutable and usable from other threads.
        b.Freeze(); return b;
    }
    public static void SavePng(string path, BitmapSource image)
    {
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image));
        // File.Create overwrites any existing file at the path.
        using var stream = File.Create(path); encoder.Save(stream);
    }
}
