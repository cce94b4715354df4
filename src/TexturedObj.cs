/*
 * Writes a textured OBJ of the scene's front portrait surface and lettering, beside a PNG and an
 * MTL that share a random id. The grayscale photo is widened with a strip on the right, and all
 * lettering vertices sample its white part. Only the portrait vertices referenced by the front
 * faces are kept, renumbered in ascending order and followed by the text vertices. The OBJ lists
 * positions, UVs and area-weighted normals in parallel, then the portrait faces and then the
 * lettering faces.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

/// <summary>
/// Textured OBJ of the visible portrait surface and lettering, written together with
/// its MTL material and the portrait photograph as a PNG texture.
/// </summary>
public static class TexturedObj
{
    public static void Write(string path, SceneData scene)
    {
        // Without a texture there is no photo to export, so the method throws before writing any
        // file.
        var texture = scene.Texture ?? throw new InvalidOperationException("Generate the portrait before exporting photo detail.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // The "N" format gives 32 hex digits, so repeated exports to one folder do not overwrite
        // each other's PNG or MTL.
        var id = Guid.NewGuid().ToString("N");
        var imageName = $"photo_{id}.png";
        var materialName = $"materials_{id}.mtl";
        var sourceWidth = texture.Image.PixelWidth;
        var sourceHeight = texture.Image.PixelHeight;
        // 16 extra columns: 4 repeat the photo's last column and 12 are white. With a 100-pixel
        // photo, columns 104 to 115 are white.
        var exportWidth = sourceWidth + 16;
        var sourceGray = new byte[sourceWidth * sourceHeight];
        // A stride of sourceWidth reads one byte per pixel.
        texture.Image.CopyPixels(sourceGray, sourceWidth, 0);
        // The photograph is widened on the right: four columns repeat its last column,
        // the remaining columns are white and serve as the lettering's texture.
        var exportRgb = new byte[exportWidth * sourceHeight * 3];
        for (int y = 0; y < sourceHeight; y++)
            for (int x = 0; x < exportWidth; x++)
            {
                // Repeating the edge column means samples that stray just past the photo's right
                // edge still see photo pixels rather than white.
                byte value = x < sourceWidth
                    ? sourceGray[y * sourceWidth + x]
                    : x < sourceWidth + 4 ? sourceGray[y * sourceWidth + sourceWidth - 1]
                    : (byte)255;
                int d = (y * exportWidth + x) * 3;
                exportRgb[d] = exportRgb[d + 1] = exportRgb[d + 2] = value;
            }
        var bitmap = BitmapSource.Create(exportWidth, sourceHeight, 96, 96, PixelFormats.Rgb24,
            null, exportRgb, exportWidth * 3);
        bitmap.Freeze();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(folder, imageName)))
            encoder.Save(stream);

        File.WriteAllText(Path.Combine(folder, materialName),
            "newmtl PortraitPhoto\nNs 0\nKa 1 1 1\nKd 1 1 1\nKs 0 0 0\nNi 1\nd 1\nillum 1\n" +
            $"map_Kd {imageName}\n", new UTF8Encoding(false));

        // Sorted distinct front indices become the new vertex order, and remap maps each original
        // index to its compact position.
        var used = texture.FrontIndices.Distinct().Order().ToArray();
        var remap = used.Select((original, index) => (original, index)).ToDictionary(p => p.original, p => p.index);
        var vertices = used.Select(index => scene.Portrait.Vertices[index])
            .Concat(scene.Text.Vertices).ToArray();
        // U is rescaled so the photo fills only its own columns: u = 1 becomes 100/116. Lettering
        // uses column sourceWidth + 10, inside the white strip, at 110/116.
        var uv = used.Select(index =>
                new Point(texture.UV[index].X * sourceWidth / exportWidth, texture.UV[index].Y))
            .Concat(Enumerable.Repeat(new Point((sourceWidth + 10d) / exportWidth, .5), scene.Text.Vertices.Count))
            .ToArray();
        var portraitFaces = texture.FrontIndices.Select(key => remap[key]).ToArray();
        // Text indices are shifted by the number of kept portrait vertices so that they point past
        // them.
        var indices = portraitFaces.Concat(scene.Text.Indices.Select(i => i + used.Length)).ToArray();
        var normals = new Vector3D[vertices.Length];
        // Unnormalized cross products are added, so larger triangles weigh more in each vertex
        // normal.
        for (int i = 0; i < indices.Length; i += 3)
        {
            var a = indices[i]; var b = indices[i + 1]; var c = indices[i + 2];
            var face = Vector3D.CrossProduct(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            normals[a] += face; normals[b] += face; normals[c] += face;
        }
        for (int i = 0; i < normals.Length; i++)
            if (normals[i].LengthSquared < 1e-20) normals[i] = new Vector3D(0, 0, 1);
            else normals[i].Normalize();

        using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
        writer.WriteLine("# Keepsake 3D photo portrait; millimeters; crystal center at origin");
        writer.WriteLine("# Visible portrait surface and closed lettering. Keep OBJ, MTL and PNG together.");
        writer.WriteLine("mtllib " + materialName);
        writer.WriteLine("o KeepsakePortrait");
        foreach (var p in vertices) writer.WriteLine(FormattableString.Invariant($"v {p.X:F6} {p.Y:F6} {p.Z:F6}"));
        foreach (var p in uv) writer.WriteLine(FormattableString.Invariant($"vt {p.X:F9} {p.Y:F9}"));
        foreach (var n in normals) writer.WriteLine(FormattableString.Invariant($"vn {n.X:F9} {n.Y:F9} {n.Z:F9}"));
        // Portrait faces first, then the lettering faces, which sample the white strip.
        writer.WriteLine("usemtl PortraitPhoto\ns 1\ng Portrait");
        for (int i = 0; i < indices.Length; i += 3)
        {
            // portraitFaces.Length is the index where the lettering triangles begin, so the group
            // starts exactly there. Without text, no Lettering group is written.
            if (i == portraitFaces.Length) writer.WriteLine("g Lettering");
            // OBJ indices start at 1. Positions, UVs and normals are parallel arrays, so one index
            // serves all three.
            var a = indices[i] + 1; var b = indices[i + 1] + 1; var c = indices[i + 2] + 1;
            writer.WriteLine($"f {a}/{a}/{a} {b}/{b}/{b} {c}/{c}/{c}");
        }
    }
}
