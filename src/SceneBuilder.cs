/*
 * Builds a printable scene for a crystal block centred on the origin, keeping every vertex 3 mm
 * inside each wall. Optional name and message lines are placed first, stacking inward from the top
 * or bottom edge, and the remaining band holds the portrait. The portrait is the depth map cropped
 * to its mask bounds and run through depth filters, then meshed as a relief solid. Text points go
 * into Points first and portrait points follow, split at TextPointCount. GridSolid turns any mask
 * grid into a closed slab, and TextMask rasterises text with WPF; SceneData carries the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

// Assembles the portrait mesh, 3D text and combined point cloud from the processed depth map
/// <summary>Turns a cut-out and depth map into paintable 3D layers.</summary>
public static class SceneBuilder
{
    public static SceneData Build(DepthMeshResult model, ProjectSettings s)
    {
        PortraitStudio.Validate(s);
        // Flat-photo mode swaps both the model and the settings before anything else, so every
        // later step sees the flattened versions.
        if (s.FlatPhoto) { model = FlatPhoto.Flatten(model); s = FlatPhoto.Settings(s); }
        // Brush edits are read from the incoming model and reapplied by DepthEditing.Apply after
        // the other depth filters have run.
        var brushEdits = model.BrushEdits;
        model = FineTuning.Depth(model, s);
        var scene = new SceneData();
        // Safe half-extents leave 3 mm to each wall; a 50 mm wide crystal gives safeX = 22.
        double safeX = s.CrystalWidth / 2 - 3;
        double safeZ = s.CrystalDepth / 2 - 3;
        // Caps relief so 3 mm remains front and back: Depth 80 in a 60 mm deep crystal gives 54.
        double portraitDepth = Math.Min(s.Depth, s.CrystalDepth - 6);
        double safeY = s.CrystalHeight / 2 - 3;
        double topY = safeY;
        double bottomY = -safeY;
        var lines = new List<(string Text, string Font, double Size, double Depth, int Pos, bool Bold, bool Italic)>();
        // Layout 1 allows only the name, and Layout 2 or more also allows the message; blank
        // strings are skipped.
        if (s.Layout >= 1 && !string.IsNullOrWhiteSpace(s.Name)) lines.Add((s.Name!, s.NameFont, s.NameSize, s.NameDepth, s.NamePosition, s.NameBold, s.NameItalic));
        if (s.Layout >= 2 && !string.IsNullOrWhiteSpace(s.Message)) lines.Add((s.Message!, s.MessageFont, s.MessageSize, s.MessageDepth, s.MessagePosition, s.MessageBold, s.MessageItalic));
        // Reversed so the message is placed before the name: at the same edge, the message takes
        // the outer slot and the name sits inside it.
        foreach (var line in lines.AsEnumerable().Reverse())
        {
            var (cells, lw, lh) = TextMask(line.Text, line.Font, line.Bold, line.Italic);
            double height = line.Size;
            // Width follows the rendered mask's aspect, so a 700×100 mask at Size 10 is 70 mm
            // wide.
            double width = height * lw / lh;
            double maxWidth = s.CrystalWidth - 8;
            // Shrinks proportionally to fit 8 mm less than the crystal width: with a 60 mm
            // crystal, 70×10 becomes 52×7.43.
            if (width > maxWidth) { height *= maxWidth / width; width = maxWidth; }
            double centerY;
            // Position 1 stacks downward from the top and any other value stacks upward from the
            // bottom, each line consuming its height plus a 1.5 mm gap.
            if (line.Pos == 1) { centerY = topY - height / 2; topY -= height + 1.5; }
            else { centerY = bottomY + height / 2; bottomY += height + 1.5; }
            // Text is a flat solid: with relief off, GridSolid never reads these depth values.
            var flatDepth = Enumerable.Repeat(1f, lw * lh).ToArray();
            // Text is centred at X 0 and Z 0, flat, and adds a solid 0.3 mm point lattice straight
            // into scene.Points.
            scene.Text.Add(GridSolid(cells, flatDepth, lw, lh, width, height, line.Depth, 0, centerY, false, scene.Points, 0.3));
        }

        // Mask values of 128 or more count as portrait; the bounding box below comes from these
        // indices.
        int[] portraitIdx = Enumerable.Range(0, model.Mask.Length).Where(i => model.Mask[i] >= 128).ToArray();
        if (portraitIdx.Length == 0) throw new InvalidOperationException("The cutout is empty. Restore part of the photo before generating.");
        int minX = portraitIdx.Min(i => i % model.Width), maxX = portraitIdx.Max(i => i % model.Width);
        int minY = portraitIdx.Min(i => i / model.Width), maxY = portraitIdx.Max(i => i / model.Width);
        int cropWidth = maxX - minX + 1, cropHeight = maxY - minY + 1;
        // Height left between the two text stacks, less 1 mm, but never under 2.
        double freeHeight = Math.Max(2, topY - bottomY - 1);
        if (s.FillPortrait)
        {
            // Trims the bounding box to the free area's aspect, centred: a 400×200 crop against a
            // target of 1.5 becomes 300 wide with minX moved by 50.
            double targetAspect = (s.CrystalWidth - 6.0) / freeHeight;
            var cropAspect = (double)cropWidth / cropHeight;
            if (cropAspect > targetAspect)
            {
                var fittedWidth = Math.Max(2, (int)Math.Round(cropHeight * targetAspect));
                minX += (cropWidth - fittedWidth) / 2;
                cropWidth = fittedWidth;
            }
            else
            {
                var fittedHeight = Math.Max(2, (int)Math.Round(cropWidth / targetAspect));
                minY += (cropHeight - fittedHeight) / 2;
                cropHeight = fittedHeight;
            }
        }
        var crop = new byte[cropWidth * cropHeight];
        var depth = new float[cropWidth * cropHeight];
        for (var yy = 0; yy < cropHeight; yy++)
            for (var xx = 0; xx < cropWidth; xx++)
            {
                var source = (minY + yy) * model.Width + minX + xx;
                crop[yy * cropWidth + xx] = model.Mask[source];
                depth[yy * cropWidth + xx] = model.Depth[source];
            }
        // One scale fits the crop into both the free width and free height; Width and Height then
        // stretch each axis by a percentage.
        double mmPerPixel = Math.Min((s.CrystalWidth - 6.0) / cropWidth, freeHeight / cropHeight);
        double cropWidthMm = cropWidth * mmPerPixel * s.Width / 100.0, cropHeightMm = cropHeight * mmPerPixel * s.Height / 100.0;
        if (s.SoftenDepthRidges)
        {
            // DepthRidges works on the full model using per-axis mm per pixel, so the crop's depth
            // is recopied afterwards.
            model = DepthRidges.Apply(model, cropWidthMm / cropWidth, cropHeightMm / cropHeight, portraitDepth);
            for (var yy = 0; yy < cropHeight; yy++)
                for (var xx = 0; xx < cropWidth; xx++)
                    depth[yy * cropWidth + xx] = model.Depth[(minY + yy) * model.Width + minX + xx];
        }
        // These filters also return whole-model results, hence the final recopy of the cropped
        // depth below.
        model = PhotoDepthDetail.Apply(model, s.PhotoDetailMm, portraitDepth);
        model = DepthEditing.Apply(model, brushEdits);
        for (var yy = 0; yy < cropHeight; yy++)
            for (var xx = 0; xx < cropWidth; xx++)
                depth[yy * cropWidth + xx] = model.Depth[(minY + yy) * model.Width + minX + xx];
        scene.ProcessedDepth = model;
        // Limits for the portrait centre so its half-width and half-depth stay inside the safe
        // box.
        double portraitSafeX = safeX - cropWidthMm / 2, portraitSafeZ = safeZ - portraitDepth / 2;
        double zCenter = Math.Clamp(s.OffsetZ, -portraitSafeZ, portraitSafeZ);
        double portraitYMin = bottomY + cropHeightMm / 2, portraitYMax = topY - cropHeightMm / 2;
        // A portrait taller than the band left by the text has no valid centre.
        if (portraitYMin > portraitYMax) throw new InvalidOperationException("The layout exceeds the 3 mm safe margin. Reduce text size or portrait depth.");
        double portraitX = Math.Clamp(s.OffsetX, -portraitSafeX, portraitSafeX);
        // Default height is the middle of the free band, moved by OffsetY and clamped into range.
        double portraitY = Math.Clamp((bottomY + topY) / 2 + s.OffsetY, portraitYMin, portraitYMax);
        scene.PortraitCenter = new(portraitX, portraitY, zCenter);
        scene.PortraitWidth = cropWidthMm;
        scene.PortraitHeight = cropHeightMm;
        double sp = PortraitPoints.Spacing(s);
        // Mesh resolution is capped at DepthQuality.MaxEdge when detail is preserved, otherwise
        // 512.
        var portraitGrid = PortraitPoints.MeshGrid(crop, depth, cropWidth, cropHeight, s.PreserveDepthDetail ? DepthQuality.MaxEdge : 512);
        // emitPoints is false, so this mesh adds no points; portrait points come from
        // PortraitPoints.Generate instead.
        scene.Portrait.Add(GridSolid(portraitGrid.Mask, portraitGrid.Depth, portraitGrid.Width, portraitGrid.Height,
            cropWidthMm, cropHeightMm, portraitDepth, portraitX, portraitY, true, scene.Points, sp, null, false));
        // The texture is built before the Z shift below, so it sees the mesh at Z 0.
        scene.Texture = PortraitTexture.Create(model, s, scene.Portrait, minX, minY, cropWidth, cropHeight, cropWidthMm, cropHeightMm, portraitX, portraitY);
        // Records where text points end, so only later points get the portrait's Z offset.
        scene.TextPointCount = scene.Points.Count;
        scene.Points.AddRange(PortraitPoints.Generate(model, s, minX, minY, cropWidth, cropHeight, cropWidthMm, cropHeightMm, portraitX, portraitY, portraitDepth));
        // Only portrait vertices and points move to zCenter; text stays at Z 0.
        for (var i = 0; i < scene.Portrait.Vertices.Count; i++) scene.Portrait.Vertices[i] += new Vector3D(0, 0, zCenter);
        for (var i = scene.TextPointCount; i < scene.Points.Count; i++) scene.Points[i] += new Vector3D(0, 0, zCenter);
        if (s.FlatPhoto)
        {
            // Zero-relief portrait: every vertex and point lies on the plane at the portrait's Z.
            for (var i = 0; i < scene.Portrait.Vertices.Count; i++)
            {
                var p = scene.Portrait.Vertices[i];
                scene.Portrait.Vertices[i] = new Point3D(p.X, p.Y, zCenter);
            }
            // Replaces the slab's faces with the texture's front faces, dropping the back and side
            // walls of the flattened mesh.
            scene.Portrait.Indices.Clear();
            scene.Portrait.Indices.AddRange(scene.Texture.FrontIndices);
            // This loop flattens every point in the list, including any text points.
            for (var i = 0; i < scene.Points.Count; i++)
            {
                var p = scene.Points[i];
                scene.Points[i] = new Point3D(p.X, p.Y, zCenter);
            }
        }
        // Final bounds check on both meshes; a NaN or infinity in any coordinate makes the sum
        // non-finite, and the Y limit is the 3 mm margin with a tiny tolerance.
        if (scene.Portrait.Vertices.Concat(scene.Text.Vertices).Any(p => !double.IsFinite(p.X + p.Y + p.Z) || Math.Abs(p.X) > safeX + .001
            || Math.Abs(p.Y) > s.CrystalHeight / 2 - 2.999 || Math.Abs(p.Z) > safeZ + .001))
            throw new InvalidOperationException("The layout exceeds the 3 mm safe margin. Reduce text size or portrait depth.");
        scene.Summary = $"{PortraitStudio.Patterns[s.PointPattern]} · {scene.Points.Count:N0} points · spacing {sp:0.000} mm · portrait {cropWidthMm:0.0} × {cropHeightMm:0.0} × {portraitDepth:0.0} mm\nPosition X {portraitX:0.0}, Y {portraitY:0.0}, Z {zCenter:0.0} mm (fitted to safe area)";
        // In flat mode the summary is replaced entirely, but the lines appended below still apply.
        if (s.FlatPhoto)
            scene.Summary = $"Flat grayscale photo • {scene.Points.Count:N0} points • {cropWidthMm:0.0} × {cropHeightMm:0.0} mm • zero relief. Plane at preview Z={zCenter:0.0} mm. No added 3D text or portrait layers.";
        if (s.PortraitLayers > 1) scene.Summary += $"\nPortrait layers: {s.PortraitLayers}, separation {s.LayerSpacing:0.00} mm, tone {s.LayerTone:0.00}, stagger {s.StaggerLayers}. PLY/XYZ/DXF only.";
        if (s.ToneBrush is not null) scene.Summary += "\nLocal tone brush edits applied to photo texture and generated points.";
        if (s.FaceToneEnabled) scene.Summary += "\nFace tones applied to photo texture and generated points.";
        scene.DepthQualitySummary = $"Depth map {model.Width} × {model.Height} px • Mesh {portraitGrid.Width} × {portraitGrid.Height} cells";
        scene.Summary += "\n" + scene.DepthQualitySummary;
        return scene;
    }

    /// <summary>Renders text as a high-resolution mask while preserving its real line count for proportional layout. </summary>
    public static (byte[] Mask, int Width, int Height) TextMask(string text, string font, bool bold = false, bool italic = false)
    {
        // Text is laid out at an 80-unit em size; only the aspect and the pixel grid matter to
        // callers.
        var style = italic ? FontStyles.Italic : FontStyles.Normal;
        var weight = bold ? FontWeights.Bold : FontWeights.Normal;
        Geometry geometry = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), style, weight, FontStretches.Normal), 80, Brushes.White, 1.0).BuildGeometry(new Point(0, 0));
        var bounds = geometry.Bounds;
        // Blank or zero-size text yields an all-empty 2×2 mask.
        if (bounds.IsEmpty || bounds.Width < .01 || bounds.Height < .01) return (new byte[4], 2, 2);
        // Scales down so the glyph width is at most 700 px, and never scales up; the +4 adds a 2
        // px border on each side.
        var scale = Math.Min(1.0, 700.0 / bounds.Width);
        var width = Math.Max(2, (int)Math.Ceiling(bounds.Width * scale) + 4);
        var height = Math.Max(2, (int)Math.Ceiling(bounds.Height * scale) + 4);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Moves the geometry's bounds origin to (2, 2) at the chosen scale so the shape sits
            // inside the padded bitmap.
            context.PushTransform(new MatrixTransform(scale, 0, 0, scale, 2 - bounds.X * scale, 2 - bounds.Y * scale));
            context.DrawGeometry(Brushes.White, null, geometry);
        }
        var render = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        render.Render(visual);
        var pixels = new byte[width * height * 4];
        render.CopyPixels(pixels, width * 4, 0);
        var mask = new byte[width * height];
        // Uses the alpha byte of each Pbgra32 pixel; 100 or more counts as solid.
        for (var i = 0; i < mask.Length; i++) mask[i] = pixels[4 * i + 3] >= 100 ? (byte)255 : (byte)0;
        return (mask, width, height);
    }

    /// <summary>
    /// Meshes each solid mask cell as a box column, merging shared corners per connected region,
    /// and can also sample points across the width by height rectangle centred at (cx, cy).
    /// </summary>
    public static MeshData GridSolid(byte[] mask, float[] depth, int w, int h, double width, double height,
        double thickness, double cx, double cy, bool relief, List<Point3D> points, double spacing,
        float[]? luma = null, bool emitPoints = true)
    {
        var mesh = new MeshData();
        // Keyed by corner, component and face, so regions that only touch diagonally never share a
        // vertex and front and back stay separate.
        var corners = new Dictionary<(int, int, int, bool), int>();
        int[] components = new int[w * h]; int next = 0;
        // Four-connected flood fill labels components from 1, leaving 0 for cells not yet visited.
        for (int start = 0; start < mask.Length; start++)
        {
            if (mask[start] < 128 || components[start] != 0) continue;
            next++; Queue<int> q = new(); q.Enqueue(start); components[start] = next;
            while (q.Count > 0)
            {
                int id = q.Dequeue(); int x = id % w, y = id / w;
                foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    if (Solid(nx, ny) && components[ny * w + nx] == 0) { components[ny * w + nx] = next; q.Enqueue(ny * w + nx); }
            }
        }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!Solid(x, y)) continue;
                int comp = components[y * w + x];
                int a = Corner(x, y, comp, false), b = Corner(x + 1, y, comp, false), c = Corner(x + 1, y + 1, comp, false), d = Corner(x, y + 1, comp, false);
                int a2 = Corner(x, y, comp, true), b2 = Corner(x + 1, y, comp, true), c2 = Corner(x + 1, y + 1, comp, true), d2 = Corner(x, y + 1, comp, true);
                // Front and back quads use opposite winding so both face outward.
                Quad(a, d, c, b, mesh); Quad(a2, b2, c2, d2, mesh);
                // Side walls are added only where the neighbouring cell is empty or outside the
                // grid.
                if (!Solid(x, y - 1)) Quad(a, b, b2, a2, mesh); if (!Solid(x + 1, y)) Quad(b, c, c2, b2, mesh);
                if (!Solid(x, y + 1)) Quad(c, d, d2, c2, mesh); if (!Solid(x - 1, y)) Quad(d, a, a2, d2, mesh);
            }
        if (!emitPoints) return mesh;
        // Samples sit at cell centres of a spacing-sized grid laid over the physical rectangle.
        for (double yy = spacing / 2; yy < height; yy += spacing)
            for (double xx = spacing / 2; xx < width; xx += spacing)
            {
                int x = Math.Min(w - 1, (int)(xx / width * w)), y = Math.Min(h - 1, (int)(yy / height * h));
                if (!Solid(x, y)) continue;
                // Relief maps depth 0 to 1 onto the range from back plus 0.25 to the front:
                // thickness 10 and depth 0.5 give -5 + 0.25 + 9.75 × 0.5 = 0.125.
                double z = relief ? -thickness / 2 + .25 + (thickness - .25) * depth[y * w + x] : thickness / 2;
                if (relief)
                {
                    // A deterministic hash of the sample's grid position gives a keep chance of
                    // 0.1 + 0.9 × luma; with no luma the threshold is 1, so nearly every sample is
                    // kept.
                    var key = ((int)(xx / spacing) * 374761393) + ((int)(yy / spacing) * 668265263);
                    var hash = (key ^ (key >>> 13)) * 1274126177; hash ^= hash >>> 16;
                    double lum = luma?[y * w + x] ?? 1.0; if ((uint)hash / 4294967295.0 < .1 + .9 * lum) points.Add(new(cx - width / 2 + xx, cy + height / 2 - yy, z));
                }
                else
                    for (double zz = -thickness / 2; zz <= thickness / 2 + .0001; zz += Math.Min(spacing, thickness)) points.Add(new(cx - width / 2 + xx, cy + height / 2 - yy, zz));
            }
        return mesh;
        bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && mask[y * w + x] >= 128;
        // Front corner height averages the depth of the up to four adjacent cells in the same
        // component; with none counted, the divisor stays 1.
        int Corner(int x, int y, int component, bool back)
        {
            var key = (x, y, component, back); if (corners.TryGetValue(key, out var id)) return id;
            double sum = 0; int count = 0;
            for (int yy = y - 1; yy <= y; yy++)
                for (int xx = x - 1; xx <= x; xx++)
                    if (Solid(xx, yy) && components[yy * w + xx] == component) { sum += depth[yy * w + xx]; count++; }
            double zz = back ? -thickness / 2 : (relief ? -thickness / 2 + .25 + (thickness - .25) * sum / Math.Max(1, count) : thickness / 2);
            int index = mesh.Vertices.Count;
            // Rows run downward in the grid but upward in Y, so row 0 lands at the top edge.
            mesh.Vertices.Add(new Point3D(cx - width / 2 + x * width / w, cy + height / 2 - y * height / h, zz));
            corners[key] = index; return index;
        }
        static void Quad(int a, int b, int c, int d, MeshData m) { m.Tri(a, b, c); m.Tri(a, c, d); }
    }
}

/// <summary>Everything required to paint a model. </summary>
public sealed class SceneData
{
    public MeshData Portrait { get; } = new();
    public MeshData Text { get; } = new();
    public List<Point3D> Points { get; } = new();
    public string Summary { get; set; } = "";
    public DepthMeshResult? ProcessedDepth { get; set; }
    public PortraitTexture? Texture { get; set; }
    /// <summary>
    /// Index of the first portrait point in Points; entries before it belong to the text.
    /// </summary>
    public int TextPointCount { get; set; }
    public Point3D PortraitCenter { get; set; }
    public double PortraitWidth { get; set; }
    public double PortraitHeight { get; set; }
    public string DepthQualitySummary { get; set; } = "";
    public MeshData Combined
    {
        // Builds a fresh merged mesh on every read, so later changes to Portrait or Text appear
        // the next time it is read.
        get { var m = new MeshData(); m.Add(Portrait); m.Add(Text); return m; }
    }
}
