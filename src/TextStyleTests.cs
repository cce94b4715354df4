/*
 * Checks that bold and italic settings change the rendered lettering, and that name and message
 * styles and sizes apply independently. The same flat photo goes through SceneBuilder.Build with
 * different settings, and the resulting text vertices or points are compared. Glyph masks are
 * compared with a local copy of the regular-weight rasterizer. Styled settings are then saved and
 * reopened, and the project format number is checked. The scene is also exported to OBJ and point
 * files, and the parsed output is compared with the oriented scene. Results go to the supplied
 * check callback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

internal static class TextStyleTests
{
    public static void Run(Action<bool, string> check, string output)
    {
        var regular = SceneBuilder.TextMask("Amy", "Segoe UI", false, false);
        var before = LegacyNormalMask("Amy", "Segoe UI");
        // The legacy mask is built without SceneBuilder, so any change to regular-weight rendering
        // shows up as a mismatch in size or pixels.
        check(SameMask(regular, before), "Unstyled text retains the previous normal glyph rendering exactly");
        var bold = SceneBuilder.TextMask("Amy", "Segoe UI", true, false);
        var italic = SceneBuilder.TextMask("Amy", "Segoe UI", false, true);
        var boldItalic = SceneBuilder.TextMask("Amy", "Segoe UI", true, true);
        // Counts nonzero mask bytes, so bold must add covered pixels, not just move them.
        check(!SameMask(regular, bold) && bold.Mask.Count(v => v != 0) > regular.Mask.Count(v => v != 0), "Bold changes actual glyph outlines and increases stroke coverage");
        check(!SameMask(regular, italic), "Italic changes the rasterized glyph shape");
        check(!SameMask(boldItalic, bold) && !SameMask(boldItalic, italic), "Bold and italic can be combined on the same line");
        // Bold italic glyphs, including the overhang of a lowercase f, stay fully inside
        // a mask sized from the exact glyph geometry, with a clear one-pixel border.
        foreach (var sample in new[] { "fj", "Joy", new string('f', 30) })
        {
            var mask = SceneBuilder.TextMask(sample, "Times New Roman", true, true);
            var measure = new FormattedText(sample, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface(new FontFamily("Times New Roman"),
                    FontStyles.Italic, FontWeights.Bold, FontStretches.Normal), 80,
                Brushes.White, 1).BuildGeometry(new Point(0, 0));
            var bounds = measure.Bounds;
            // Same sizing as the mask code: wide text is shrunk to at most 700 pixels, and 4
            // pixels are added to each dimension. For example, a 1400-wide bound gives scale 0.5
            // and an expected mask width of 704.
            var scale = Math.Min(1d, 700d / bounds.Width);
            var sizedForExactGeometry = mask.Width == (int)Math.Ceiling(bounds.Width * scale) + 4
                && mask.Height == (int)Math.Ceiling(bounds.Height * scale) + 4;
            // Reads row 0, the last row, column 0 and the last column of the row-major mask, and
            // requires all of them to be zero.
            var borderClear = Enumerable.Range(0, mask.Width).All(x => mask.Mask[x] == 0
                    && mask.Mask[(mask.Height - 1) * mask.Width + x] == 0)
                && Enumerable.Range(0, mask.Height).All(y => mask.Mask[y * mask.Width] == 0
                    && mask.Mask[y * mask.Width + mask.Width - 1] == 0);
            check(sizedForExactGeometry && borderClear && mask.Mask.Any(v => v != 0),
                "Italic overhang fits with an unclipped border: " + sample);
        }
        check(SceneBuilder.TextMask("   ", "Segoe UI", true, true).Mask.All(v => v == 0), "Whitespace remains empty with bold and italic enabled");
        // Changing only the name style leaves the message geometry unchanged, and vice versa.
        var flat = new byte[64 * 64 * 4];
        var opaque = Enumerable.Repeat((byte)255, 32 * 32).ToArray();
        // Gives each of the 32*32 pixels gray 180 in its first three bytes and 255 in its fourth.
        for (int i = 0; i < opaque.Length; i++)
        {
            flat[i * 4] = flat[i * 4 + 1] = flat[i * 4 + 2] = 180;
            flat[i * 4 + 3] = 255;
        }

        // The depth is built once and reused for every Build below, so scene differences come only
        // from the settings.
        var depth = FlatPhoto.FromPhoto(flat, opaque, 32, 32);
        var styled = new ProjectSettings
        {
            Name = "Amy",
            Message = "Joy",
            NamePosition = 0,
            MessagePosition = 1,
            NameSize = 4,
            MessageSize = 3,
            Layout = 2,
            PointSpacing = .4
        };
        var baseline = SceneBuilder.Build(depth, styled);
        styled.NameBold = true;
        var nameBold = SceneBuilder.Build(depth, styled);
        // Top and Bottom split vertices by the sign of Y; the checks treat the name as the lower
        // lettering and the message as the upper.
        check(!Bottom(baseline).SequenceEqual(Bottom(nameBold)) && Top(baseline).SequenceEqual(Top(nameBold)),
            "Name bold changes name geometry without changing message geometry");
        styled.NameBold = false;
        styled.MessageItalic = true;
        var messageItalic = SceneBuilder.Build(depth, styled);
        check(Bottom(baseline).SequenceEqual(Bottom(messageItalic)) && !Top(baseline).SequenceEqual(Top(messageItalic)),
            "Message italic changes message geometry without changing name geometry");
        styled.NameBold = true;
        styled.NameItalic = true;
        styled.MessageBold = false;
        var revised = SceneBuilder.Build(depth, styled);
        // Compares only the leading TextPointCount points, which these checks treat as the
        // engraving points of the lettering.
        check(!baseline.Points.Take(baseline.TextPointCount).SequenceEqual(revised.Points.Take(revised.TextPointCount)),
            "Text style changes are also reflected in generated engraving points");
        var path = Path.Combine(output, "text-styles.k3dproj");
        ProjectFile.Save(path, new ProjectData(flat, opaque, 32, 32, styled, depth));
        var reloaded = ProjectFile.Load(path);
        check(reloaded.Settings.NameBold && reloaded.Settings.NameItalic
              && !reloaded.Settings.MessageBold && reloaded.Settings.MessageItalic,
            "Independent name/message styles survive project save and reopen");
        check(reloaded.Settings.NameSize == 4 && reloaded.Settings.MessageSize == 3,
            "Separate text sizes survive project save and reopen");
        // ProjectVersion reads the Version field stored inside the saved archive.
        check(ProjectVersion(path) == 9, "A project containing styled text uses format 9");
        var refitted = SceneBuilder.Build(reloaded.Depth, reloaded.Settings);
        // Rebuilding from the reloaded depth and settings must give the same vertices and triangle
        // indices, in the same order.
        check(revised.Text.Vertices.SequenceEqual(refitted.Text.Vertices) && revised.Text.Indices.SequenceEqual(refitted.Text.Indices),
            "Reopening a styled project reproduces identical text geometry");
        // A settings file without any style fields opens as regular text, and
        // a project whose text remains unstyled is written in the old compatible format.
        var old = JsonSerializer.Deserialize<ProjectSettings>("{\"Name\":\"Amy\",\"Message\":\"Joy\"}");
        // Each style property missing from the JSON is expected to read as false.
        check(!old!.NameBold && !old.NameItalic && !old.MessageBold && !old.MessageItalic,
            "Older project settings without style fields open as regular text");
        var regularSettings = PortraitEnhancements.Clone(styled);
        regularSettings.NameBold = regularSettings.NameItalic = regularSettings.MessageBold = regularSettings.MessageItalic = false;
        var oldFormat = Path.Combine(output, "text-regular-compatible.k3dproj");
        ProjectFile.Save(oldFormat, new ProjectData(flat, opaque, 32, 32, regularSettings, depth));
        // This file differs from the styled save only in its cleared style flags, so the version
        // drops from 9 to 1 because of the flags alone.
        check(ProjectVersion(oldFormat) == 1, "Unstyled text does not unnecessarily upgrade the project format");
        // Doubling the name size doubles the width and height of the built lettering.
        var fitSettings = PortraitEnhancements.Clone(styled);
        fitSettings.Layout = 1;
        fitSettings.Name = "A";
        fitSettings.NameSize = 3;
        var sizeBefore = SceneBuilder.Build(depth, fitSettings);
        fitSettings.NameSize = 6;
        var sizeAfter = SceneBuilder.Build(depth, fitSettings);
        // The ratio of the extents minus 2 must be under 1e-9. For example, a letter 5 units tall
        // at size 3 must be 10 units tall at size 6, on both axes.
        check(Math.Abs(Extent(sizeAfter.Text.Vertices, p => p.Y) / Extent(sizeBefore.Text.Vertices, p => p.Y) - 2) < 1e-9
              && Math.Abs(Extent(sizeAfter.Text.Vertices, p => p.X) / Extent(sizeBefore.Text.Vertices, p => p.X) - 2) < 1e-9,
            "Doubling name size doubles actual glyph width and height before width fitting");
        // Doubling the message size doubles the height of a message-only scene.
        var messageOnly = PortraitEnhancements.Clone(styled);
        // With an empty name, every text vertex belongs to the message, so Extent measures the
        // message alone.
        messageOnly.Name = "";
        messageOnly.Message = "J";
        messageOnly.MessageSize = 2;
        var messageSmall = SceneBuilder.Build(depth, messageOnly);
        messageOnly.MessageSize = 4;
        var messageLarge = SceneBuilder.Build(depth, messageOnly);
        check(Math.Abs(Extent(messageLarge.Text.Vertices, p => p.Y) / Extent(messageSmall.Text.Vertices, p => p.Y) - 2) < 1e-9,
            "Message size independently scales actual glyph geometry");
        fitSettings.Name = "A very long bold italic name";
        fitSettings.NameSize = 10;
        // Size 10 with a long name would overflow, so this scene depends on the fitting step.
        var longName = SceneBuilder.Build(depth, fitSettings);
        // Size 10 with a long name would overflow without fitting; every vertex must stay within
        // ±21 mm in X and ±22 mm in Y, plus a small tolerance.
        check(longName.Text.Vertices.Count > 0 && longName.Text.Vertices.All(p => Math.Abs(p.X) <= 21.001 && Math.Abs(p.Y) <= 22.001),
            "Long bold italic lettering still fits inside the crystal margins");
        var flatPhoto = PortraitEnhancements.Clone(styled);
        flatPhoto.FlatPhoto = true;
        var flatScene = SceneBuilder.Build(depth, flatPhoto);
        // Also confirms that building in flat-photo mode leaves the style flags set on the
        // settings.
        check(flatScene.Text.Vertices.Count == 0 && flatScene.TextPointCount == 0
              && flatPhoto.NameBold && flatPhoto.MessageItalic,
            "Flat-photo mode still excludes 3D text while retaining its style preferences");
        // OBJ and point exports must match the lettering geometry of the oriented scene.
        var photoExport = ExportProfiles.Orient(revised, 2);
        var objPath = Path.Combine(output, "styled-lettering.obj");
        MeshExport.Write(objPath, photoExport);
        var objLines = File.ReadAllLines(objPath);
        var objPoints = objLines.Where(line => line.StartsWith("v ")).Select(line => ParsePoint(line[2..])).ToArray();
        // The OBJ is expected to list one vertex per distinct front index before the lettering
        // vertices.
        var portraitVertices = photoExport.Texture.FrontIndices.Distinct().Count();
        check(objPoints.Length == portraitVertices + photoExport.Text.Vertices.Count
              && objPoints.Skip(portraitVertices).Zip(photoExport.Text.Vertices)
                  .All(pair => Near(pair.First, pair.Second)),
            "Photo OBJ exports exactly the styled text vertices shown in the chosen facing");
        var objLetteringStart = Array.IndexOf(objLines, "g Lettering");
        // Each face token such as "105/105/105" keeps its first index, which is converted to
        // zero-based and then shifted back by the portrait count. With 100 portrait vertices, 105
        // becomes 4. If there is no Lettering group, the result is empty.
        var objLetteringIndices = objLetteringStart < 0 ? Array.Empty<int>() : objLines.Skip(objLetteringStart + 1)
            .Where(line => line.StartsWith("f "))
            .SelectMany(line => line[2..].Split(' ').Select(token => int.Parse(token.Split('/')[0], CultureInfo.InvariantCulture) - 1 - portraitVertices))
            .ToArray();
        check(objLetteringIndices.SequenceEqual(photoExport.Text.Indices),
            "Photo OBJ preserves every styled text triangle and its winding");
        var xyzPath = Path.Combine(output, "styled-lettering.xyz");
        MeshExport.Write(xyzPath, photoExport);
        // The first TextPointCount lines of the point file must match the scene's leading points.
        var xyzText = File.ReadLines(xyzPath).Take(photoExport.TextPointCount).Select(ParsePoint).ToArray();
        check(xyzText.Length > 0 && xyzText.Zip(photoExport.Points.Take(photoExport.TextPointCount)).All(pair => Near(pair.First, pair.Second)),
            "Point export carries the same styled lettering points as the preview");
    }
    /// <summary>
    /// Two masks are equal only if their width, height and every byte match.
    /// </summary>
    private static bool SameMask((byte[] Mask, int Width, int Height) a, (byte[] Mask, int Width, int Height) b) =>
        a.Width == b.Width && a.Height == b.Height && a.Mask.SequenceEqual(b.Mask);
    private static IEnumerable<Point3D> Top(SceneData scene) => scene.Text.Vertices.Where(p => p.Y > 0);
    private static IEnumerable<Point3D> Bottom(SceneData scene) => scene.Text.Vertices.Where(p => p.Y < 0);
    /// <summary>
    /// Distance between the largest and smallest coordinate on the chosen axis. Max and Min throw
    /// on an empty sequence.
    /// </summary>
    private static double Extent(IEnumerable<Point3D> vertices, Func<Point3D, double> axis) =>
        vertices.Max(axis) - vertices.Min(axis);
    /// <summary>
    /// The 1e-6 tolerance allows for the rounding that happens when coordinates are written as
    /// decimal text.
    /// </summary>
    private static bool Near(Point3D a, Point3D b) => (a - b).Length < 1e-6;
    private static Point3D ParsePoint(string line)
    {
        // RemoveEmptyEntries tolerates repeated spaces.
        var coordinates = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(token => double.Parse(token, CultureInfo.InvariantCulture)).ToArray();
        // Only the first three numbers are used. Callers pass OBJ "v" lines with the prefix
        // removed, and whole lines from the point file.
        return new(coordinates[0], coordinates[1], coordinates[2]);
    }
    /// <summary>
    /// Opens the project as a zip archive and returns the integer Version from settings.json. A
    /// missing entry or property throws.
    /// </summary>
    private static int ProjectVersion(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        using var stream = archive.GetEntry("settings.json")!.Open();
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("Version").GetInt32();
    }

    /// <summary>The pre-feature normal-weight glyph mask, retained independently of SceneBuilder.</summary>
    private static (byte[] Mask, int Width, int Height) LegacyNormalMask(string text, string font)
    {
        // Outlines the text at size 80 with normal style and weight, in the current culture.
        var geometry = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            80, Brushes.White, 1).BuildGeometry(new Point(0, 0));
        var bounds = geometry.Bounds;
        var scale = Math.Min(1.0, 700.0 / bounds.Width);
        // The ceiling plus 4 leaves a 2-pixel margin on each side, and Math.Max keeps each
        // dimension at least 2 pixels.
        var width = Math.Max(2, (int)Math.Ceiling(bounds.Width * scale) + 4);
        var height = Math.Max(2, (int)Math.Ceiling(bounds.Height * scale) + 4);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            // Scales the glyphs, then moves the top-left of their bounds to pixel (2, 2).
            context.PushTransform(new MatrixTransform(scale, 0, 0, scale, 2 - bounds.X * scale, 2 - bounds.Y * scale));
            context.DrawGeometry(Brushes.White, null, geometry);
        }
        // Renders at 96 DPI, so one device-independent unit maps to one pixel.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        // Pbgra32 stores alpha in the fourth byte of each pixel. Alpha 100 or more becomes 255 and
        // anything lower becomes 0, so an edge pixel at 120 counts as ink and one at 99 does not.
        return (Enumerable.Range(0, width * height).Select(i => (byte)(pixels[i * 4 + 3] >= 100 ? 255 : 0)).ToArray(), width, height);
    }
}
