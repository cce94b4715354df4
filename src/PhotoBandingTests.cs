/*
 * Runs self-checks that report through a caller-supplied callback of condition and message.
 * PhotoBandingTests builds a small textured scene with one vertex outside the front triangles and
 * exports a banding comparison for each facing under a French culture. It parses the ZIP to
 * confirm that only portrait depth differs, that UVs and triangles match and that the PNGs are
 * identical. It also confirms that the source scene is left unchanged, that a failed export keeps
 * an existing file and that a flat portrait is reported as such. PhotoDepthDetailTests exercises
 * PhotoDepthDetail and SceneBuilder on a uniform 64×64 depth map, checks the relief bounds and a
 * project round trip, and can optionally run against a user project named on the command line.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

/// <summary>Checks the portrait-A/portrait-B banding comparison export against a small fixed model.</summary>
internal static class PhotoBandingTests
{
    /// <summary>
    /// The check callback receives each condition with its description. The output folder receives
    /// the comparison ZIPs and a subfolder created for them.
    /// </summary>
    internal static void Run(Action<bool, string> check, string output)
    {
        // The 37×21 grayscale gradient steps by 4 across each row and by 3 down each column, from
        // 30 to 30 + 36·4 + 20·3 = 234. Every pixel is therefore distinct enough for a shifted or
        // banded row to change the comparison below.
        var gradient = Enumerable.Range(0, 777).Select(i => (byte)(30 + i % 37 * 4 + i / 37 * 3)).ToArray();
        var image = BitmapSource.Create(37, 21, 96, 96, PixelFormats.Gray8, null, gradient, 37);
        image.Freeze();
        var model = new SceneData();
        model.Portrait.Vertices.AddRange(new[]
        {
            new Point3D(-4.23456789, -3.43219876, 0.81234012), new Point3D(4.12345678, -3.43219876, 0.81236567),
            new Point3D(4.12345678, 3.43219876, 2.97654321), new Point3D(-4.23456789, 3.43219876, 2.45678901),
            new Point3D(999, 999, -999)
        });
        // The third triangle (0, 4, 1) uses the far-off vertex but is absent from FrontIndices, so
        // the export must drop vertex 4. If it were kept, the bounds, the counts and the
        // seven-vertex check would all change.
        model.Portrait.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3, 0, 4, 1 });
        model.Texture = new PortraitTexture
        {
            Image = image,
            UV = new[] { new Point(.1, .2), new Point(.8, .2), new Point(.8, .9), new Point(.1, .9), new Point(0, 0) },
            FrontIndices = new[] { 0, 1, 2, 0, 2, 3 }
        };
        model.Text.Vertices.AddRange(new[] { new Point3D(-1, -5, 0.12345678), new Point3D(1, -5, 0.12345678), new Point3D(0, -4, 0.65432198) });
        model.Text.Indices.AddRange(new[] { 0, 1, 2 });
        // The single point-cloud entry lets the final check confirm that the export does not touch
        // the point list.
        model.Points.Add(new Point3D(500, 500, 500));
        // Snapshots of the vertices, indices and UVs taken before any export, used later to prove
        // that Write worked on copies.
        var portraitBefore = model.Portrait.Vertices.ToArray();
        var textBefore = model.Text.Vertices.ToArray();
        var indicesBefore = model.Portrait.Indices.ToArray();
        var uvBefore = model.Texture.UV.ToArray();
        var settings = new ProjectSettings { Name = "Matched test", NameBold = true, PhotoBrightness = .9 };
        var folder = Path.Combine(output, "banding-comparison-check");
        Directory.CreateDirectory(folder);

        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Under fr-FR, the decimal separator is a comma, so any culture-dependent number
            // formatting in the OBJ or README would make the invariant parsing below fail.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            for (int facing = 0; facing < 3; facing++)
            {
                settings.ExportOrientation = facing;
                var path = Path.Combine(folder, "comparison-" + facing + ".zip");
                BandingComparison.Write(path, model, settings);
                using var archive = ZipFile.OpenRead(path);
                // Eight entries: an OBJ, MTL and PNG for each surface, plus README.txt and
                // settings-snapshot.json.
                check(archive.Entries.Count == 8, $"Banding comparison facing {facing} includes two complete OBJ/MTL/PNG sets, report and settings");
                var current = ReadText(archive.Entries.Single(e => e.FullName.EndsWith("A-current-surface.obj"))).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var reference = ReadText(archive.Entries.Single(e => e.FullName.EndsWith("B-flat-depth-reference.obj"))).Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var currentVertices = Vertices(current);
                var referenceVertices = Vertices(reference);
                // The depth axis follows the report: Z (index 2) for facing 0 and Y (index 1) for
                // facings 1 and 2.
                int axis = facing == 0 ? 2 : 1;
                // Seven vertices are four portrait corners and three lettering vertices; the outlying
                // vertex has no front triangle and is left out. A different count fails the check.
                bool sameLateral = currentVertices.Length == 7 && referenceVertices.Length == 7;
                // Portrait vertices may differ only on the depth axis, and lettering vertices
                // (index 4 and above) must match on every coordinate. The comparison is exact
                // because both files format the same doubles the same way.
                for (int vertex = 0; vertex < currentVertices.Length && sameLateral; vertex++)
                    for (int coordinate = 0; coordinate < 3; coordinate++)
                        if ((vertex >= 4 || coordinate != axis) && currentVertices[vertex][coordinate] != referenceVertices[vertex][coordinate])
                            sameLateral = false;
                check(sameLateral, $"Banding comparison facing {facing} changes only portrait depth and preserves lettering and lateral coordinates");
                // Current depths 0.81234012 and 0.81236567 still differ after six-decimal rounding
                // (0.812340 against 0.812366), so four distinct values show that no depth
                // quantization was applied.
                check(referenceVertices.Take(4).Select(p => p[axis]).Distinct().Count() == 1 &&
                    currentVertices.Take(4).Select(p => p[axis]).Distinct().Count() == 4,
                    $"Banding comparison facing {facing} flattens only reference portrait without quantizing the current depth");
                // The vt and f lines must match line for line, which covers both the UV values and
                // the triangle winding.
                check(current.Where(l => l.StartsWith("vt ") || l.StartsWith("f "))
                    .SequenceEqual(reference.Where(l => l.StartsWith("vt ") || l.StartsWith("f "))),
                    $"Banding comparison facing {facing} preserves UV mapping and triangle winding");
                var oriented = ExportProfiles.Orient(model, facing);
                // The tolerance is half of the 0.000001 mm output step plus a little slack for the
                // rounding done when the OBJ is written.
                bool retained = currentVertices.Take(4).Select((p, i) =>
                    Math.Abs(p[0] - oriented.Portrait.Vertices[i].X) <= 5.01e-7 &&
                    Math.Abs(p[1] - oriented.Portrait.Vertices[i].Y) <= 5.01e-7 &&
                    Math.Abs(p[2] - oriented.Portrait.Vertices[i].Z) <= 5.01e-7).All(x => x);
                check(retained, $"Photo OBJ facing {facing} retains source coordinates within half a millionth of a millimeter");
                // Both PNG entries are read in archive order; the test expects exactly two.
                var pngs = archive.Entries.Where(e => e.FullName.EndsWith(".png")).Select(ReadBytes).ToArray();
                check(pngs[0].SequenceEqual(pngs[1]), $"Banding comparison facing {facing} exports byte-identical texture PNGs");
                using (var stream = new MemoryStream(pngs[0]))
                {
                    var decoded = new FormatConvertedBitmap(
                        BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0],
                        PixelFormats.Gray8, null, 0);
                    var pixels = new byte[decoded.PixelWidth * decoded.PixelHeight];
                    decoded.CopyPixels(pixels, decoded.PixelWidth, 0);
                    // The exported image is 53 pixels wide, the 37 photo columns followed by the
                    // lettering strip that the report mentions, so only the first 37 columns of
                    // each row are compared with the source gradient.
                    bool unchanged = decoded.PixelWidth == 53 && decoded.PixelHeight == 21;
                    for (int row = 0; row < 21 && unchanged; row++)
                        for (int column = 0; column < 37; column++)
                            if (gradient[row * 37 + column] != pixels[row * decoded.PixelWidth + column])
                            {
                                unchanged = false;
                                break;
                            }
                    check(unchanged, $"Photo OBJ facing {facing} introduces no pixel changes or row bands in the supplied gradient texture");
                    var readme = ReadText(archive.Entries.Single(e => e.FullName == "README.txt"));
                    // The README must hold the measured hash line, the hardware caveat, the stated
                    // precision and the facing note for this facing.
                    check(readme.Contains("Verified identical PNG SHA-256:") && readme.Contains("Actual banding reduction still requires") &&
                        readme.Contains("0.000001 mm") && readme.Contains(ExportProfiles.FacingNote(facing)),
                        $"Banding comparison facing {facing} records measured texture identity and unverified hardware limits");
                    // Deserializing the snapshot back into ProjectSettings proves that the JSON
                    // round-trips the chosen facing, the bold flag and the brightness.
                    var snapshot = JsonSerializer.Deserialize<ProjectSettings>(ReadText(archive.Entries.Single(e => e.FullName == "settings-snapshot.json")));
                    check(snapshot.ExportOrientation == facing && snapshot.NameBold && snapshot.PhotoBrightness == .9,
                        $"Banding comparison facing {facing} records selected settings without applying a machine profile");
                    foreach (var material in archive.Entries.Where(e => e.FullName.EndsWith(".mtl")))
                    {
                        // Each MTL must name its texture on a single map_Kd line, and that file
                        // must exist in the same ZIP folder as the MTL.
                        var line = ReadText(material).Split('\n').Single(l => l.StartsWith("map_Kd "));
                        var texture = line.Substring(7).Trim();
                        var directory = material.FullName.Substring(0, material.FullName.LastIndexOf('/') + 1);
                        check(archive.GetEntry(directory + texture) != null, "Comparison MTL references a bundled sibling PNG");
                    }
                }
            }
        }
        finally
        {
            // Restores the caller's culture even when an export or a check throws.
            CultureInfo.CurrentCulture = culture;
        }
        check(model.Portrait.Vertices.SequenceEqual(portraitBefore) && model.Text.Vertices.SequenceEqual(textBefore) &&
            model.Portrait.Indices.SequenceEqual(indicesBefore) && model.Texture.UV.SequenceEqual(uvBefore) && model.Points.Count == 1,
            "Banding comparison never modifies the working mesh, text, texture mapping or point cloud");

        var existing = Path.Combine(folder, "keep-existing.zip");
        File.WriteAllText(existing, "existing output");
        bool rejected = false;
        // An empty scene has no texture, so CopySurface throws InvalidOperationException before a
        // staging file is created. The existing file must therefore survive with its text
        // unchanged.
        try { BandingComparison.Write(existing, new SceneData(), settings); }
        catch (InvalidOperationException) { rejected = true; }
        check(rejected && File.ReadAllText(existing) == "existing output", "Invalid comparison input preserves the existing destination");
        // No staging file may remain after the successful or the failed exports.
        check(Directory.GetFiles(folder, ".keepsake-banding-*.tmp").Length == 0, "Comparison exports leave no staging files in the destination folder");

        // Giving every vertex the same depth makes the span zero, which must trigger the README's
        // already-flat notice.
        for (int i = 0; i < model.Portrait.Vertices.Count; i++)
        {
            var p = model.Portrait.Vertices[i];
            model.Portrait.Vertices[i] = new Point3D(p.X, p.Y, 1);
        }
        var flatPath = Path.Combine(folder, "already-flat.zip");
        BandingComparison.Write(flatPath, model, settings);
        using (var flat = ZipFile.OpenRead(flatPath))
            check(ReadText(flat.GetEntry("README.txt")).Contains("already flat"), "An already-flat comparison explicitly says it cannot isolate relief banding");
    }

    static string ReadText(ZipArchiveEntry entry)
    {
        using var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    static byte[] ReadBytes(ZipArchiveEntry entry)
    {
        using var input = entry.Open();
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Parses the three coordinates of each vertex line in the invariant culture; the test relies
    /// on the exporter writing them space-separated.
    /// </summary>
    static double[][] Vertices(string[] lines) => lines.Where(l => l.StartsWith("v "))
        .Select(l => l.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray())
        .ToArray();
}

/// <summary>
/// Checks that photo detail relief stays bounded in millimetres, leaves the mask and the source
/// data alone, reaches the scene geometry and survives saving.
/// </summary>
internal static class PhotoDepthDetailTests
{
    public static void Run(Action<bool, string> check, string output)
    {
        int size = 64; int count = size * size;
        // A flat depth of 0.5 and uniform luma of 0.5 give no tonal features. The leftmost column
        // is then masked out so that any edge leakage at a cutout would show.
        var input = new DepthMeshResult { Width = size, Height = size, Depth = Enumerable.Repeat(.5f, count).ToArray(), Mask = Enumerable.Repeat((byte)255, count).ToArray(), PreviewBgra = new byte[count * 4], Luma = Enumerable.Repeat(.5f, count).ToArray() };
        for (int y = 0; y < size; y++) input.Mask[y * size] = 0;
        // An amount of zero must return the very same instance, not a copy.
        check(ReferenceEquals(input, PhotoDepthDetail.Apply(input, 0, 6)), "Zero detail preserves original depth exactly");
        var smooth = PhotoDepthDetail.Apply(input, .3, 6);
        // With uniform tones, the mask-normalized blurs cancel everywhere, including next to the
        // masked column, so the depth must stay within 1e-6.
        check(smooth.Depth.Zip(input.Depth, (a, b) => Math.Abs(a - b)).Max() < 1e-6, "Uniform photo creates no false detail or cutout edge ridge");
        // A dark vertical bar at x 25 to 28 and y 20 to 43. The test expects depth to drop inside
        // the bar at x 26 and to rise just beside it at x 29.
        for (int y = 20; y < 44; y++) for (int x = 25; x < 29; x++) input.Luma[y * size + x] = .05f;
        var detail = PhotoDepthDetail.Apply(input, .3, 6);
        check(detail.Depth[30 * size + 26] < .5f && detail.Depth[30 * size + 29] > .5f,
            "Local photographic feature creates shallow relief");
        // Multiplying the normalized change by the 6 mm depth converts it to millimetres, which
        // must not exceed the 0.3 mm requested.
        check(detail.Depth.Zip(input.Depth, (a, b) => Math.Abs(a - b) * 6f).Max() <= .300001,
            "Detail displacement is bounded by selected millimetres");
        // The masked pixel 0 must be unchanged, and the input depth array must still be all 0.5,
        // which shows that Apply produced new data.
        check(detail.Depth[0] == input.Depth[0] && input.Depth.All(v => v == .5f),
            "Relief preserves masked background and original AI depth");
        var deeper = PhotoDepthDetail.Apply(input, .3, 12);
        // Doubling the portrait depth halves the normalized displacement, so the millimetre
        // offsets at the same pixel must agree.
        check(Math.Abs((detail.Depth[30 * size + 26] - .5) * 6 - (deeper.Depth[30 * size + 26] - .5) * 12) < 1e-5,
            "Detail amplitude stays in physical units when portrait depth changes");

        var settings = new ProjectSettings { Layout = LayoutMode.Portrait, PhotoDetailMm = .3, Depth = 6, PointSpacing = .2 };
        var model = SceneBuilder.Build(input, settings);
        settings.PhotoDetailMm = 0;
        var ordinary = SceneBuilder.Build(input, settings);
        settings.PhotoDetailMm = .3;
        // Building with and without relief must produce different points and mesh vertices.
        check(!model.Points.SequenceEqual(ordinary.Points) && !model.Portrait.Vertices.SequenceEqual(ordinary.Portrait.Vertices),
            "Photo relief reaches point and mesh geometry");
        var a = new byte[model.Texture.Image.PixelWidth * model.Texture.Image.PixelHeight];
        var b = new byte[a.Length];
        model.Texture.Image.CopyPixels(a, model.Texture.Image.PixelWidth, 0);
        ordinary.Texture.Image.CopyPixels(b, ordinary.Texture.Image.PixelWidth, 0);
        // Only the geometry may change: the scene textures must match byte for byte.
        check(a.AsSpan().SequenceEqual(b), "Adding depth detail leaves exported photo tones unchanged");

        // An opaque mid-gray BGRA photo that stands in as the saved source image for the round
        // trip.
        var photo = Enumerable.Repeat((byte)127, count * 4).ToArray();
        for (int i = 0; i < count; i++) photo[i * 4 + 3] = 255;
        var path = Path.Combine(output, "photo-relief-roundtrip.k3dproj");
        ProjectFile.Save(path, new ProjectData(photo, input.Mask, size, size, settings, input));
        var reloaded = ProjectFile.Load(path);
        // After reopening, the setting must still read 0.3 and a rebuild must reproduce the same
        // points.
        check(reloaded.Settings.PhotoDetailMm == .3 &&
            SceneBuilder.Build(reloaded.Depth, reloaded.Settings).Points.SequenceEqual(model.Points),
            "Photo relief setting and corrected geometry survive project save/open");
        // A NaN amount must throw ArgumentException.
        var rejected = false; try { PhotoDepthDetail.Apply(input, double.NaN, 6); } catch (ArgumentException) { rejected = true; }
        check(rejected, "Invalid relief amount is rejected");

        var args = Environment.GetCommandLineArgs();
        // The optional --detail-project argument names a user project. When it is present, the
        // relief is measured on that project and before and after depth images, the project and an
        // OBJ are written to the output folder.
        int p = Array.IndexOf(args, "--detail-project");
        if (p >= 0 && p + 1 < args.Length)
        {
            var project = ProjectFile.Load(args[p + 1]);
            project.Settings.PhotoDetailMm = 0; var before = SceneBuilder.Build(project.Depth, project.Settings);
            project.Settings.PhotoDetailMm = .3; var after = SceneBuilder.Build(project.Depth, project.Settings);
            // The largest depth change, converted to millimetres through the project's depth, must
            // be noticeable (above 0.1) and must stay within 0.3 mm.
            var maximum = before.ProcessedDepth.Depth.Zip(after.ProcessedDepth.Depth, (x, y) => Math.Abs(x - y) * project.Settings.Depth).Max();
            check(maximum > .1 && maximum <= .30001, "User portrait has nonzero detail bounded to 0.30 mm");
            PortraitStudio.SavePng(Path.Combine(output, "user-depth-before.png"), PortraitStudio.DepthImage(before.ProcessedDepth));
            PortraitStudio.SavePng(Path.Combine(output, "user-depth-after.png"), PortraitStudio.DepthImage(after.ProcessedDepth));
            ProjectFile.Save(Path.Combine(output, "My-Keepsake-Photo-Detail.k3dproj"), project);
            MeshExport.Write(Path.Combine(output, "user-detail.obj"), after);
            check(ProjectFile.Load(Path.Combine(output, "My-Keepsake-Photo-Detail.k3dproj")).Settings.PhotoDetailMm == .3,
                "User comparison project reopens with photo relief enabled");
        }
    }
}
