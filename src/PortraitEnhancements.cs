/*
 * Settings helpers and a layered point generator for portraits. Validate enforces value ranges.
 * FaceWeight gives a soft elliptical mask, and FaceTone reshapes a tone and blends it back in by
 * that mask. GenerateLayers walks a grid over the crop, samples the mask and the photo tone per
 * cell, and dithers each cell into up to PortraitLayers points at stacked depths.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Media.Media3D;

namespace TalmeLor;

// Photo-quality tools: a soft elliptical face mask with tone shaping, and
// layered point generation.
public static class PortraitEnhancements
{
    /// <summary>
    /// A JSON round trip copies only the members JsonSerializer serializes by default (public
    /// properties).
    /// </summary>
    public static ProjectSettings Clone(ProjectSettings s) =>
        JsonSerializer.Deserialize<ProjectSettings>(JsonSerializer.Serialize(s))!;

    public static void Validate(ProjectSettings s)
    {
        ToneBrushes.Validate(s.ToneBrush);
        // Each tuple is (value, inclusive min, inclusive max); NaN and infinities fail the
        // IsFinite check.
        foreach (var (v, min, max) in new[] {
            (s.FaceX,0.0,1.0),(s.FaceY,0.0,1.0),(s.FaceWidth,.02,1.0),(s.FaceHeight,.02,1.0),
            (s.FaceRotation,-180.0,180.0),(s.FaceFeather,.01,1.0),(s.FaceAspect,1/10000.0,10000.0),(s.FaceWhiteness,0.0,1.0),
            (s.FaceContrast,1.0,2.0),(s.FaceShadows,0.0,.5),(s.FaceHighlights,0.0,1.0),(s.LayerSpacing,.04,.3),
            (s.LayerTone,.5,2.5) })
            if (!double.IsFinite(v) || v < min || v > max) throw new InvalidDataException("Invalid face or portrait-layer setting.");
        // The layer count is capped at 6.
        if (s.PortraitLayers < 1 || s.PortraitLayers > 6) throw new InvalidDataException("Choose between 1 and 6 portrait layers.");
    }

    /// <summary>
    /// Rotates the offset by FaceRotation and scales it so the ellipse edge is r = 1. n ramps from
    /// 0 at the edge to 1 at FaceFeather inside, and the smoothstep softens it. With feather 0.2
    /// and r = 0.9, n is 0.5 and the weight is 0.5. At zero rotation the aspect cancels in u.
    /// </summary>
    public static double FaceWeight(double x, double y, ProjectSettings s)
    {
        // A zero weight makes FaceTone return its input unchanged.
        if (!s.FaceToneEnabled) return 0;
        double angle = s.FaceRotation * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
        double rx = (x - s.FaceX) * s.FaceAspect, ry = y - s.FaceY;
        double u = (cos * rx + sin * ry) / (s.FaceWidth * s.FaceAspect * .5), v = (-sin * rx + cos * ry) / (s.FaceHeight * .5);
        double r = Math.Sqrt(u * u + v * v), n = Math.Clamp((1 - r) / s.FaceFeather, 0, 1);
        return n * n * (3 - 2 * n);
    }

    public static double FaceTone(double v, double x, double y, ProjectSettings s)
    {
        double weight = FaceWeight(x, y, s);
        if (weight == 0) return v;
        double toned;
        if (s.FaceSoftContrast)
        {
            // S-curve that keeps 0, 0.5 and 1 fixed: contrast 2 maps 0.75 to 0.5625 / (0.5625 +
            // 0.0625) = 0.9.
            double bright = Math.Pow(Math.Clamp(v, 0, 1), s.FaceContrast);
            double dark = Math.Pow(1 - Math.Clamp(v, 0, 1), s.FaceContrast);
            toned = bright / (bright + dark);
        }
        else toned = Math.Clamp((v - .5) * s.FaceContrast + .5, 0, 1);
        // The exponent runs from 1 to 2; shadows 0.5 squares the tone, so 0.5 becomes 0.25.
        toned = Math.Pow(toned, 1 + s.FaceShadows * 2);
        if (toned > .65)
        {
            // Above 0.65, top approaches 1 without reaching it; FaceHighlights blends from no
            // change (0) to full compression (1).
            double top = .65 + .35 * (1 - Math.Exp(-(toned - .65) / .35));
            toned += s.FaceHighlights * (top - toned);
        }
        if (s.FaceWhiteness > 0 && toned > .45)
        {
            double k = 3 * s.FaceWhiteness, t = (toned - .45) / .55;
            // Tones above 0.45 are compressed: whiteness 1 maps 1.0 to about 0.624.
            toned = .45 + .55 * (1 - Math.Exp(-k * t)) / k;
        }
        // The result is blended toward the original by the mask weight, so feathered edges fade
        // into the unmasked tone.
        return Math.Clamp(v + weight * (toned - v), 0, 1);
    }

    public static List<Point3D> GenerateLayers(DepthMeshResult model, ProjectSettings s,
        int minX, int minY, int cropW, int cropH, double width, double height,
        double cx, double cy, double depth)
    {
        Validate(s);
        // span is the layer stack thickness; 3 layers at 0.1 give 0.2.
        double spacing = PortraitPoints.Spacing(s), span = (s.PortraitLayers - 1) * s.LayerSpacing;
        if (span > depth - .25) throw new InvalidOperationException("Layer stack exceeds portrait depth. Reduce layers or their spacing.");
        int columns = Math.Max(1, (int)Math.Floor(width / spacing)), rows = Math.Max(1, (int)Math.Floor(height / spacing));
        // Multiplied as long so the size check itself cannot overflow.
        if ((long)columns * rows * s.PortraitLayers > 6_000_000) throw new InvalidOperationException("This layered cloud is too large. Increase point spacing or reduce layers (maximum 6 million candidates).");
        double pitchX = width / columns, pitchY = height / rows;
        // Falls back to model luma, then to all-ones at model resolution; the photo dimensions
        // follow the same choice.
        var photo = model.PhotoLuma ?? model.Luma ?? Enumerable.Repeat(1f, model.Width * model.Height).ToArray();
        var photoMask = model.PhotoMask ?? model.Mask;
        int photoWidth = model.PhotoLuma == null ? model.Width : model.PhotoWidth, photoHeight = model.PhotoLuma == null ? model.Height : model.PhotoHeight;
        var points = new List<Point3D>();
        for (int row = 0; row < rows; row++) for (int column = 0; column < columns; column++)
        {
            // Rotates which layer gets the lowest threshold from cell to cell.
            int offset = (column + 3 * row) % s.PortraitLayers;
            double threshold = PortraitStudio.DotThreshold(column, row, 2);
            for (int layer = 0; layer < s.PortraitLayers; layer++)
            {
                // Staggering shifts layers by ±0.22 of a cell in x and by -0.18, 0 or 0.18 in y.
                double du = s.StaggerLayers ? (layer % 2 == 0 ? -.22 : .22) : 0;
                double dv = s.StaggerLayers ? (layer % 3 - 1) * .18 : 0;
                double imageX = minX + (column + .5 + du) * cropW / columns - .5;
                double imageY = minY + (row + .5 + dv) * cropH / rows - .5;
                int gridIndex = Math.Clamp((int)Math.Round(imageY), 0, model.Height - 1) * model.Width + Math.Clamp((int)Math.Round(imageX), 0, model.Width - 1);
                if (model.Mask[gridIndex] < 128) continue;
                // Maps model-pixel coordinates to photo pixels through pixel centres.
                double photoX = (imageX + .5) * photoWidth / model.Width - .5, photoY = (imageY + .5) * photoHeight / model.Height - .5;
                int photoIndex = Math.Clamp((int)Math.Round(photoY), 0, photoHeight - 1) * photoWidth + Math.Clamp((int)Math.Round(photoX), 0, photoWidth - 1);
                double tone = PortraitPoints.PhotoTone(photo, photoWidth, photoHeight, photoX, photoY, s);
                if (photoMask[photoIndex] < 128 || tone < s.ToneCutoff) continue;
                double denseTone = Math.Pow(tone, s.LayerTone) * photoMask[photoIndex] / 255.0;
                // With 3 layers, offset 1 and threshold 0.5, layers 0, 1 and 2 need tone above
                // 0.5, 0.833 and 0.167. A denseTone of 0.6 therefore places layers 0 and 2.
                double pointThreshold = ((layer + offset) % s.PortraitLayers + threshold) / s.PortraitLayers;
                if (denseTone <= pointThreshold) continue;
                double toneDepth = PortraitPoints.Sample(model.Depth, model.Width, model.Height, imageX, imageY, model.Mask);
                // When toneDepth is 1, the top layer lands exactly on depth/2, since the span term
                // cancels the layer offset.
                double z = -depth / 2 + .25 + (depth - .25 - span) * toneDepth + layer * s.LayerSpacing;
                // Rows run downward while y runs upward, so the row term is subtracted.
                points.Add(new Point3D(cx - width / 2 + (column + .5 + du) * pitchX, cy + height / 2 - (row + .5 + dv) * pitchY, z));
            }
        }
        return points;
    }
}
