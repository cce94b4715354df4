/*
 * Turns a BGRA photo and its cutout mask into a normalized relief heightmap, and writes that
 * heightmap out as a millimetre-scaled OBJ or ASCII STL mesh. Generate first samples the photo and
 * mask onto a smaller grid. It then gives each foreground cell a height from its distance to the
 * nearest background or frame edge, blended with photo brightness. That height is blurred inside
 * the mask and stretched to 0–1. The DepthMeshResult it returns is what ExportObj and
 * ExportAsciiStl read. Both exporters use the same grid-to-millimetre mapping and triangulation,
 * so their meshes coincide.
 */
using System.IO;
using System.Text;

namespace TalmeLor;

public static class DepthMeshGenerator
{
    public static DepthMeshResult Generate(byte[] bgra, byte[] fullMask, int fullWidth, int fullHeight, string detail, double portraitDepth, double fineDepth)
    {
        // Any detail string other than "Draft" or "High Detail" falls through to the 220-cell long
        // edge.
        int maxEdge = detail == "Draft" ? 140 : detail == "High Detail" ? 320 : 220;
        // Capping the scale at 1 keeps small photos from being enlarged here; for example, a
        // 1000x500 photo at 220 gives scale 0.22 and a 220x110 grid.
        double scale = Math.Min(1.0, maxEdge / (double)Math.Max(fullWidth, fullHeight));
        // Each side is at least 20 cells, so a very thin 1000x50 photo still gets h = 20 rather
        // than 11, and that axis is then sampled more finely than the photo.
        int w = Math.Max(20, (int)Math.Round(fullWidth * scale)), h = Math.Max(20, (int)Math.Round(fullHeight * scale));
        byte[] mask = new byte[w * h]; float[] luma = new float[w * h];
        for (int y = 0; y < h; y++)
        {
            // Nearest-neighbour sampling; the Min clamp keeps the source row inside the photo when
            // rounding lands on the last row.
            int sy = Math.Min(fullHeight - 1, (int)(y / (double)h * fullHeight));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(fullWidth - 1, (int)(x / (double)w * fullWidth));
                int sp = sy * fullWidth + sx, px = sp * 4, q = y * w + x;
                // The mask is thresholded at 128, so every later step sees only 0 or 255.
                mask[q] = fullMask[sp] >= 128 ? (byte)255 : (byte)0;
                // Bytes are in BGRA order, so Rec. 709 weights go blue 0.0722, green 0.7152, red
                // 0.2126, giving brightness in 0..1.
                luma[q] = (0.0722f * bgra[px] + 0.7152f * bgra[px + 1] + 0.2126f * bgra[px + 2]) / 255f;
            }
        }
        var dist = new float[w * h];
        // Background cells are the zero seeds. Each foreground cell starts at its 1-based distance
        // to the nearest frame side, so a figure touching the frame still slopes down there; in a
        // 20-wide grid, x = 0 starts at 1.
        for (int i = 0; i < dist.Length; i++) dist[i] = mask[i] == 0 ? 0 : Math.Min(Math.Min(i % w + 1, w - i % w), Math.Min(i / w + 1, h - i / w));
        // Diagonal steps cost about √2, so the two passes approximate Euclidean distance more
        // closely than city-block steps.
        const float diag = 1.41421356f;
        // Forward chamfer pass: each cell takes the cheapest path through its already-final left,
        // up and upper-diagonal neighbours.
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                if (dist[i] == 0) continue;
                float d = dist[i];
                if (x > 0) d = Math.Min(d, dist[i - 1] + 1);
                if (y > 0) d = Math.Min(d, dist[i - w] + 1);
                if (x > 0 && y > 0) d = Math.Min(d, dist[i - w - 1] + diag);
                if (x + 1 < w && y > 0) d = Math.Min(d, dist[i - w + 1] + diag);
                dist[i] = d;
            }
        // Backward pass over the mirrored neighbours; only after both passes does each cell hold
        // its distance to the nearest background or frame edge.
        for (int y = h - 1; y >= 0; y--) for (int x = w - 1; x >= 0; x--)
            {
                int i = y * w + x;
                if (dist[i] == 0) continue;
                float d = dist[i];
                if (x + 1 < w) d = Math.Min(d, dist[i + 1] + 1);
                if (y + 1 < h) d = Math.Min(d, dist[i + w] + 1);
                if (x + 1 < w && y + 1 < h) d = Math.Min(d, dist[i + w + 1] + diag);
                if (x > 0 && y + 1 < h) d = Math.Min(d, dist[i + w - 1] + diag);
                dist[i] = d;
            }
        // Starting max at 1 keeps the division below from dividing by zero when the mask is empty
        // or tiny.
        float max = 1; for (int i = 0; i < dist.Length; i++) if (mask[i] != 0 && dist[i] < 1e6f) max = Math.Max(max, dist[i]);
        var depth = new float[w * h];
        // For example, portraitDepth 0.5 and fineDepth 0.5 give 0.72 + 0.275 + 0.15 = 1.145, which
        // is inside the 0.50–1.60 clamp.
        float gain = (float)Math.Clamp(0.72 + portraitDepth * 0.55 + fineDepth * 0.30, 0.50, 1.60);
        for (int i = 0; i < depth.Length; i++) if (mask[i] == 0) depth[i] = 0; else
            {
                // The square root lifts the rim steeply and flattens the centre: a cell a quarter
                // of the way in, at 0.25, rises to 0.5.
                float body = MathF.Sqrt(Math.Clamp(dist[i] / max, 0, 1));
                float photo = Math.Clamp(luma[i], 0, 1);
                // Distance shapes 84% of the relief; brightness adds only 16% of surface detail.
                float shape = 0.84f * body + 0.16f * photo;
                depth[i] = Math.Clamp(shape * gain, 0, 1);
            }
        // Three light passes, each confined to the mask, so background zeros never drag the cutout
        // edge down.
        for (int pass = 0; pass < 3; pass++) depth = BlurMasked(depth, mask, w, h);
        float lo = float.MaxValue, hi = float.MinValue;
        // If the mask is empty, lo and hi never change, range falls back to 0.0001, and every cell
        // is written as 0 below.
        for (int i = 0; i < depth.Length; i++) if (mask[i] != 0) { lo = Math.Min(lo, depth[i]); hi = Math.Max(hi, depth[i]); }
        // The small floor keeps a flat foreground from dividing by zero; such a map normalizes to
        // all zeros.
        float range = Math.Max(0.0001f, hi - lo);
        for (int i = 0; i < depth.Length; i++) depth[i] = mask[i] == 0 ? 0 : Math.Clamp((depth[i] - lo) / range, 0, 1);
        var preview = new byte[w * h * 4];
        for (int i = 0; i < depth.Length; i++)
        {
            byte g = mask[i] == 0 ? (byte)0 : (byte)Math.Round(depth[i] * 255);
            // The preview is grayscale by height, with alpha copied from the mask so the
            // background is transparent.
            int p = i * 4; preview[p] = g; preview[p + 1] = g; preview[p + 2] = g; preview[p + 3] = mask[i];
        }
        return new DepthMeshResult { Width = w, Height = h, Depth = depth, Mask = mask, PreviewBgra = preview };
    }

    /// <summary>
    /// Each foreground cell becomes a weighted mean of its 3x3 foreground neighbours, with weights
    /// 4 at the centre, 2 on the sides and 1 on the corners. Background cells are skipped as
    /// sources and written as 0.
    /// </summary>
    private static float[] BlurMasked(float[] src, byte[] mask, int w, int h)
    {
        var dst = new float[src.Length];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int i = y * w + x; if (mask[i] == 0) { dst[i] = 0; continue; }
                float sum = 0, weight = 0;
                for (int yy = -1; yy <= 1; yy++) for (int xx = -1; xx <= 1; xx++)
                    {
                        int nx = x + xx, ny = y + yy; if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        int ni = ny * w + nx; if (mask[ni] == 0) continue;
                        float wt = xx == 0 && yy == 0 ? 4 : (xx == 0 || yy == 0 ? 2 : 1);
                        sum += src[ni] * wt; weight += wt;
                    }
                dst[i] = weight > 0 ? sum / weight : src[i];
            }
        return dst;
    }

    /// <summary>
    /// Writes one vertex per foreground cell and triangles only where all three corners are
    /// foreground. Rows are flipped so the top row sits at heightMm, x spans 0..widthMm, and z is
    /// depth times maxDepthMm.
    /// </summary>
    public static void ExportObj(string path, DepthMeshResult model, double widthMm, double heightMm, double maxDepthMm)
    {
        // -1 marks background cells; the face tests below rely on real indices being at least 1.
        int w = model.Width, h = model.Height; var vertexIndex = new int[w * h]; Array.Fill(vertexIndex, -1);
        var sb = new StringBuilder(); sb.AppendLine("# Keepsake 3D portrait relief"); sb.AppendLine("# Units: millimeters");
        int next = 0;
        for (int y = 0; y < h; y++)
        {
            // With 110 rows and heightMm 80, row 109 maps to v = 80 and so to y = 0. The h <= 1
            // guard avoids dividing by zero.
            double v = h <= 1 ? 0 : y / (double)(h - 1) * heightMm;
            double yy = heightMm - v;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x; if (model.Mask[i] == 0) continue;
                double u = w <= 1 ? 0 : x / (double)(w - 1) * widthMm;
                double z = model.Depth[i] * maxDepthMm;
                // Pre-increment makes the first vertex 1, matching OBJ's 1-based face indices.
                vertexIndex[i] = ++next;
                // The invariant culture keeps '.' as the decimal mark whatever the machine's
                // locale.
                sb.AppendLine(FormattableString.Invariant($"v {u:0.######} {yy:0.######} {z:0.######}"));
            }
        }
        // Each grid cell is split along its top-right to bottom-left diagonal into two triangles.
        for (int y = 0; y < h - 1; y++) for (int x = 0; x < w - 1; x++)
            {
                int a = y * w + x, b = y * w + x + 1, c = (y + 1) * w + x, d = (y + 1) * w + x + 1;
                int va = vertexIndex[a], vb = vertexIndex[b], vc = vertexIndex[c], vd = vertexIndex[d];
                if (va > 0 && vb > 0 && vc > 0) sb.AppendLine($"f {va} {vc} {vb}");
                if (vb > 0 && vc > 0 && vd > 0) sb.AppendLine($"f {vb} {vc} {vd}");
            }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Writes the same triangles as ExportObj as stand-alone STL facets. Each facet carries its own
    /// three vertex positions and a unit normal, with no shared vertex table.
    /// </summary>
    public static void ExportAsciiStl(string path, DepthMeshResult model, double widthMm, double heightMm, double maxDepthMm)
    {
        int w = model.Width, h = model.Height;
        var sb = new StringBuilder(); sb.AppendLine("solid TalmeLor");
        (double x, double y, double z) P(int ix, int iy)
        {
            int i = iy * w + ix;
            // The coordinate mapping matches ExportObj, so both exports coincide.
            double x = w <= 1 ? 0 : ix / (double)(w - 1) * widthMm;
            double y = heightMm - (h <= 1 ? 0 : iy / (double)(h - 1) * heightMm);
            double z = model.Depth[i] * maxDepthMm;
            return (x, y, z);
        }
        for (int y = 0; y < h - 1; y++) for (int x = 0; x < w - 1; x++)
            {
                int i00 = y * w + x, i10 = y * w + x + 1, i01 = (y + 1) * w + x, i11 = (y + 1) * w + x + 1;
                // The vertex orders match the OBJ faces a, c, b and b, c, d.
                if (model.Mask[i00] != 0 && model.Mask[i10] != 0 && model.Mask[i01] != 0) FacetTo(P(x, y), P(x, y + 1), P(x + 1, y));
                if (model.Mask[i10] != 0 && model.Mask[i01] != 0 && model.Mask[i11] != 0) FacetTo(P(x + 1, y), P(x, y + 1), P(x + 1, y + 1));
            }
        sb.AppendLine("endsolid TalmeLor");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        // A local function that appends to the captured builder; calling it before its declaration
        // is legal in C#.
        void FacetTo((double, double, double) a, (double, double, double) b, (double, double, double) c)
        {
            double ux = b.Item1 - a.Item1, uy = b.Item2 - a.Item2, uz = b.Item3 - a.Item3;
            double vx = c.Item1 - a.Item1, vy = c.Item2 - a.Item2, vz = c.Item3 - a.Item3;
            // Normal = (b−a)×(c−a). For a flat cell with a = (0,0), b = (0,−dy) and c = (dx,0),
            // this gives (0, 0, dx·dy), pointing +z, out of the relief face.
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double nl = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles keep a zero normal instead of dividing by zero.
            if (nl > 1e-12) { nx /= nl; ny /= nl; nz /= nl; }
            sb.AppendLine(FormattableString.Invariant($"  facet normal {nx:0.######} {ny:0.######} {nz:0.######}"));
            sb.AppendLine("    outer loop");
            sb.AppendLine(FormattableString.Invariant($"      vertex {a.Item1:0.######} {a.Item2:0.######} {a.Item3:0.######}"));
            sb.AppendLine(FormattableString.Invariant($"      vertex {b.Item1:0.######} {b.Item2:0.######} {b.Item3:0.######}"));
            sb.AppendLine(FormattableString.Invariant($"      vertex {c.Item1:0.######} {c.Item2:0.######} {c.Item3:0.######}"));
            sb.AppendLine("    endloop");
            sb.AppendLine("  endfacet");
        }
    }
}

/// <summary>
/// Generate sets only the required members. All arrays are row-major, Width × Height, with the
/// preview using 4 bytes per cell.
/// </summary>
public sealed class DepthMeshResult
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required float[] Depth { get; init; }
    public float[]? BrushEdits { get; set; }
    public float[]? Luma { get; set; }
    public float[]? PhotoLuma { get; set; }
    public byte[]? PhotoMask { get; set; }
    public int PhotoWidth { get; set; }
    public int PhotoHeight { get; set; }
    public required byte[] Mask { get; init; }
    public required byte[] PreviewBgra { get; init; }
}
