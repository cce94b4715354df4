/*
 * Converts a depth result and photo luma into a printable point cloud. Generate samples a grid
 * over the crop and computes each cell's tone through PhotoTone and its alpha coverage through
 * Alpha. It then halftones the grid row by row and places a point, with Z from the masked depth,
 * for every printed cell. More than one portrait layer hands the whole job to the layered
 * generator. Sample and Alpha are the shared bilinear readers, and MeshGrid uses them to shrink a
 * mask and depth grid.
 */
using System.Windows.Media.Media3D;

namespace TalmeLor;

public static class PortraitPoints
{
    public static double Spacing(int detail) => detail switch { 0 => .2, 2 => .06, _ => .1 };
    /// <summary>
    /// A positive PointSpacing overrides the detail preset; zero or a negative value falls back to
    /// it.
    /// </summary>
    public static double Spacing(ProjectSettings s) => s.PointSpacing > 0 ? s.PointSpacing : Spacing(s.Detail);
    /// <summary>
    /// Coordinates are in photo pixels. Local contrast compares the base value with the mean of a 3
    /// × 3 ring spaced r apart, where r scales with the smaller side and is clamped to 2..12 (640 ×
    /// 480 gives r = 4.8). Sharpening then pushes v away from the mean of the four raw one-pixel
    /// neighbours. The result passes, in this order, through the tone curve, then the face
    /// adjustment and tone brushes at normalized pixel-centre coordinates, then the final
    /// tone-quality map.
    /// </summary>
    public static double PhotoTone(float[] values, int w, int h, double x, double y, ProjectSettings settings)
    {
        double b = Sample(values, w, h, x, y), v = b;
        if (settings.LocalContrast > 0) { double r = Math.Clamp(Math.Min(w, h) / 100.0, 2, 12), sum = 0; for (int dy=-1; dy<=1; dy++) for (int dx=-1; dx<=1; dx++) sum += Sample(values, w, h, x + dx * r, y + dy * r); v += settings.LocalContrast * (b - sum / 9); }
        double neighbourhood = (Sample(values, w, h, x-1, y) + Sample(values, w, h, x+1, y) + Sample(values, w, h, x, y-1) + Sample(values, w, h, x, y+1)) / 4;
        v += settings.Sharpness * (v - neighbourhood);
        return PortraitToneQuality.Map(ToneBrushes.Apply(PortraitEnhancements.FaceTone(PhotoToneCurve.Map(v, settings), (x+.5)/w, (y+.5)/h, settings), (x+.5)/w, (y+.5)/h, settings.ToneBrush), settings);
    }

    /// <summary>
    /// Bilinear read clamped to the image, so positions outside read the edge; x = 2.25 reads
    /// columns 2 and 3 with weights .75 and .25. With a mask, taps whose mask byte is below 128 are
    /// dropped and the rest renormalized, so background depth does not bleed in. If every tap is
    /// dropped, it returns the raw top-left tap.
    /// </summary>
    public static float Sample(float[] values, int w, int h, double x, double y, byte[]? mask = null)
    {
        x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
        int x0 = (int)x, y0 = (int)y, x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1);
        double tx = x - x0, ty = y - y0;
        double sum = 0, weight = 0;
        void Add(int px, int py, double wt)
        {
            int i = py * w + px; if (mask != null && mask[i] < 128) return;
            sum += values[i] * wt; weight += wt;
        }
        Add(x0, y0, (1 - tx) * (1 - ty)); Add(x1, y0, tx * (1 - ty));
        Add(x0, y1, (1 - tx) * ty); Add(x1, y1, tx * ty);
        if (weight <= 1e-8) return values[y0 * w + x0];
        return (float)(sum / weight);
    }
    /// <summary>
    /// Bilinear interpolation of the mask bytes with no thresholding, scaled to 0..1, so cells on a
    /// cutout edge get fractional coverage.
    /// </summary>
    static double Alpha(byte[] mask, int w, int h, double x, double y)
    {
        x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
        int x0 = (int)x, y0 = (int)y, x1 = Math.Min(w - 1, x0 + 1), y1 = Math.Min(h - 1, y0 + 1);
        double tx = x - x0, ty = y - y0;
        return ((mask[y0*w+x0]*(1-tx)+mask[y0*w+x1]*tx)*(1-ty)+(mask[y1*w+x0]*(1-tx)+mask[y1*w+x1]*tx)*ty) / 255;
    }

    public static List<Point3D> Generate(DepthMeshResult model, ProjectSettings settings, int minX, int minY,
        int cropW, int cropH, double width, double height, double cx, double cy, double? depthOverride = null)
    {
        if (settings.PortraitLayers > 1)
            return PortraitEnhancements.GenerateLayers(model, settings, minX, minY, cropW, cropH, width, height, cx, cy, depthOverride ?? settings.Depth);
        // Counts are the whole number of spacings that fit, at least one each, and the steps then
        // stretch to fill the size exactly. Width 10 at spacing .25 gives 40 columns of step .25;
        // at spacing .3 it gives 33 columns of about .303.
        double spacing = Spacing(settings); int cols = Math.Max(1, (int)Math.Floor(width / spacing)), rows = Math.Max(1, (int)Math.Floor(height / spacing));
        double stepX = width / cols, stepY = height / rows;
        // Use the display photo when available so contrast and sharpening operate on
        // cutout photo pixels rather than on coarse analysis pixels.
        float[] values = model.PhotoLuma ?? model.Luma ?? Enumerable.Repeat(1f, model.Width * model.Height).ToArray();
        // Photo dimensions are used only when PhotoLuma exists; otherwise sampling stays in model
        // pixels.
        byte[] alphaMask = model.PhotoMask ?? model.Mask; int sw = model.PhotoLuma != null ? model.PhotoWidth : model.Width, sh = model.PhotoLuma != null ? model.PhotoHeight : model.Height;
        var source = new double[cols * rows]; var coverage = new double[source.Length];
        for (int row = 0; row < rows; row++) for (int column = 0; column < cols; column++)
        {
            // Cell centre in model pixels: cropW 64 over 8 columns puts column 0 at minX + 3.5.
            // The next line rescales it centre-aligned to photo pixels, so model width 100 and
            // photo width 400 turn x = 10 into 41.5.
            double x = minX + (column + .5) * cropW / cols - .5, y = minY + (row + .5) * cropH / rows - .5;
            double sx = (x + .5) * sw / model.Width - .5, sy = (y + .5) * sh / model.Height - .5;
            int i = row * cols + column; coverage[i] = Alpha(alphaMask, sw, sh, sx, sy);
            // Tone is multiplied by coverage, so partially covered edge cells print proportionally
            // fewer dots.
            source[i] = PhotoTone(values, sw, sh, sx, sy, settings) * coverage[i];
        }
        var points = new List<Point3D>();
        // Serpentine error diffusion with the Floyd–Steinberg weights 7/16, 3/16, 5/16 and 1/16.
        // Cell column c uses slot c + 1, and the extra slot at each end lets spreading to c ± 1
        // stay inside the array. error holds the current row and next the row below.
        var error = new double[cols + 2]; var next = new double[cols + 2];
        // Odd rows run right to left. After each row the buffers swap and the new next is cleared,
        // so each row starts with only the error passed down to it.
        for (int row = 0; row < rows; row++)
        {
            bool rightToLeft = (row & 1) != 0; int dir = rightToLeft ? -1 : 1;
            for (int step = 0; step < cols; step++)
            {
                int column = rightToLeft ? cols - 1 - step : step, idx = row * cols + column, e = column + 1;
                // Cells under 5% coverage, or whose un-premultiplied tone is below ToneCutoff,
                // print nothing and neither keep nor pass on error, so error does not leak across
                // background gaps.
                if (coverage[idx] < .05 || (settings.ToneCutoff > 0 && source[idx] / Math.Max(.0001, coverage[idx]) < settings.ToneCutoff)) { error[e] = 0; continue; }
                // Clamping to -.5..1.5 bounds the error that can pile up over long light or dark
                // runs.
                double adjusted = Math.Clamp(source[idx] + error[e], -.5, 1.5);
                // Pattern 0 diffuses error with a .5 threshold. The other patterns compare the raw
                // tone with a per-cell threshold and have no remainder, so nothing is diffused.
                bool printDot = settings.PointPattern == 0 ? adjusted >= .5 : source[idx] >= PortraitStudio.DotThreshold(column, row, settings.PointPattern);
                double remainder = settings.PointPattern == 0 ? adjusted - (printDot ? 1 : 0) : 0;
                error[e + dir] += remainder * 7 / 16;
                next[e - dir] += remainder * 3 / 16; next[e] += remainder * 5 / 16; next[e + dir] += remainder / 16;
                if (!printDot) continue;
                double x = minX + (column + .5) * cropW / cols - .5, y = minY + (row + .5) * cropH / rows - .5;
                double d = Sample(model.Depth, model.Width, model.Height, x, y, model.Mask), plateDepth = depthOverride ?? settings.Depth;
                // Row 0 is at the top, so Y falls as the row index rises. Z maps depth d in 0..1
                // onto -D/2 + .25 up to D/2: with D = 6, d = 0 gives -2.75, d = .5 gives .125 and
                // d = 1 gives 3.
                points.Add(new Point3D(cx - width / 2 + (column + .5) * stepX, cy + height / 2 - (row + .5) * stepY, -plateDepth / 2 + .25 + (plateDepth - .25) * d));
            }
            (error, next) = (next, error); Array.Clear(next);
        }
        return points;
    }
    /// <summary>
    /// Shrinks a grid so its longer side is at most maxEdge, and a grid already within the limit
    /// comes back as the same arrays. 2048 × 1024 at 512 scales by .25 to 512 × 256. The mask is
    /// thresholded at half coverage to 0 or 255, and depth uses the masked read so background
    /// values stay out.
    /// </summary>
    public static (byte[] Mask, float[] Depth, int Width, int Height) MeshGrid(byte[] mask, float[] depth, int w, int h, int maxEdge = 512)
    {
        if (maxEdge < 2 || maxEdge > DepthQuality.MaxEdge) throw new ArgumentOutOfRangeException(nameof(maxEdge), "Mesh detail must be between 2 and 1036 pixels.");
        // checked makes an overflowing w × h throw instead of wrapping to a length that might
        // match.
        if (w < 2 || h < 2 || mask.Length != checked(w * h) || depth.Length != mask.Length) throw new ArgumentException("Invalid depth grid dimensions.");
        double scale = Math.Min(1, (double)maxEdge / Math.Max(w, h));
        if (scale == 1) return (mask, depth, w, h);
        int nw = Math.Max(2, (int)(w * scale)), nh = Math.Max(2, (int)(h * scale));
        byte[] nm = new byte[nw * nh]; float[] nd = new float[nw * nh];
        for (int y = 0; y < nh; y++) for (int x = 0; x < nw; x++)
        {
            double sx = (x + .5) * w / nw - .5, sy = (y + .5) * h / nh - .5; int i = y * nw + x;
            nm[i] = Alpha(mask, w, h, sx, sy) >= .5 ? (byte)255 : (byte)0;
            nd[i] = Sample(depth, w, h, sx, sy, mask);
        }
        return (nm, nd, nw, nh);
    }
}
