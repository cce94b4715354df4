using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

// A test design of 11 known gray patches to engrave and compare on a crystal. It measures
// nothing and changes no laser settings; it is not automatic machine calibration.
public static class GrayscaleCalibration
{
    // Eleven steps from black to white: i * 25.5, rounded half away from zero.
    public static readonly byte[] Levels = { 0, 26, 51, 77, 102, 128, 153, 179, 204, 230, 255 };

    // Percent of white, e.g. 128 gives 50.
    static int Percent(byte level) => (int)Math.Round(level * 100 / 255.0);

    /// <summary>
    /// 11 separate 4 x 4 mm front-facing quads with 1 mm gaps, six per row, on a 600 x 200 Gray8
    /// texture of 100-pixel cells. The chart spans 29 x 9 mm around the origin at z = 0.
    /// </summary>
    public static SceneData Build()
    {
        var scene = new SceneData { Summary = "Grayscale test • 11 patches • 29 × 9 mm" };
        var uv = new List<Point>();
        for (int i = 0; i < Levels.Length; i++)
        {
            int col = i % 6, row = i / 6;
            double x0 = -14.5 + 5 * col, x1 = x0 + 4, yTop = 4.5 - 5 * row, yBottom = yTop - 4;
            // Each patch samples inside its own cell with a 10-pixel inset; v = 1 - row fraction,
            // as PortraitTexture maps it.
            double u0 = (100 * col + 10) / 600.0, u1 = (100 * col + 90) / 600.0;
            double vTop = 1 - (100 * row + 10) / 200.0, vBottom = 1 - (100 * row + 90) / 200.0;
            int a = scene.Portrait.Vertices.Count;
            scene.Portrait.Vertices.AddRange(new[] { new Point3D(x0, yBottom, 0), new Point3D(x1, yBottom, 0), new Point3D(x1, yTop, 0), new Point3D(x0, yTop, 0) });
            uv.AddRange(new[] { new Point(u0, vBottom), new Point(u1, vBottom), new Point(u1, vTop), new Point(u0, vTop) });
            // Counter-clockwise seen from +Z, so both triangles face the front.
            scene.Portrait.Tri(a, a + 1, a + 2); scene.Portrait.Tri(a, a + 2, a + 3);
        }
        // Cell (c, r) holds Levels[r * 6 + c]; the twelfth cell is unused and stays 0.
        var pixels = new byte[600 * 200];
        for (int y = 0; y < 200; y++)
            for (int x = 0; x < 600; x++)
            {
                int i = y / 100 * 6 + x / 100;
                if (i < Levels.Length) pixels[y * 600 + x] = Levels[i];
            }
        var image = BitmapSource.Create(600, 200, 96, 96, PixelFormats.Gray8, null, pixels, 600);
        image.Freeze();
        scene.Texture = new PortraitTexture { Image = image, UV = uv.ToArray(), FrontIndices = scene.Portrait.Indices.ToArray() };
        return scene;
    }

    public static void Write(string zipPath)
    {
        var dir = Path.Combine(Path.GetTempPath(), "TalmeLor-grayscale-" + Guid.NewGuid().ToString("N"));
        // The ZIP is built beside the target and then moved over it, so a failed export never
        // leaves a partial file at the path.
        var temp = Path.GetFullPath(zipPath) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(dir);
        try
        {
            // TexturedObj writes its MTL and PNG beside the OBJ.
            TexturedObj.Write(Path.Combine(dir, "Grayscale-test.obj"), Build());
            PortraitStudio.SavePng(Path.Combine(dir, "Reference.png"), Reference());
            var csv = new StringBuilder("Patch,Gray level,Percent,Observed result,Notes\n");
            for (int i = 0; i < Levels.Length; i++) csv.Append($"{i + 1},{Levels[i]},{Percent(Levels[i])},,\n");
            File.WriteAllText(Path.Combine(dir, "Results.csv"), csv.ToString(), new UTF8Encoding(false));
            ZipFile.CreateFromDirectory(dir, temp, CompressionLevel.Optimal, false);
            File.Move(temp, zipPath, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A printable 600 x 260 chart in the same 6 x 2 layout, each patch with its number, gray level
    /// and percentage underneath. Renders with WPF, so it must run on an STA thread.
    /// </summary>
    public static BitmapSource Reference()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, 600, 260));
            var typeface = new Typeface("Segoe UI");
            var outline = new Pen(Brushes.Black, 1);
            for (int i = 0; i < Levels.Length; i++)
            {
                int col = i % 6, row = i / 6; byte level = Levels[i];
                // The outline keeps the white patch visible on the white page.
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(level, level, level)), outline, new Rect(100 * col + 10, 130 * row + 10, 80, 80));
                var label = new FormattedText($"Patch {i + 1}\n{level} • {Percent(level)}%", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    typeface, 12, Brushes.Black, 1.0) { MaxTextWidth = 100, TextAlignment = TextAlignment.Center };
                context.DrawText(label, new Point(100 * col, 130 * row + 94));
            }
        }
        var bitmap = new RenderTargetBitmap(600, 260, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
