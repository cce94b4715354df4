/*
 * Exports a ZIP that pairs the current portrait photo surface with a copy of it flattened onto one
 * depth plane, so the two can be imported side by side and checked for banding. Write checks and
 * compacts the scene through CopySurface and builds the flat copy from that result. It orients
 * both copies and writes each as a textured OBJ into its own folder of a temporary workspace. It
 * stops unless TextureHash finds the two PNGs byte-identical. It then adds the README from Report
 * and a settings snapshot, zips the workspace into a staging file beside the destination, and
 * moves that file over it.
 */
using System.Text.Json;

namespace TalmeLor;

public static class BandingComparison
{
    /// <summary>
    /// The input scene is only read; every edit happens on copies made by CopySurface. Missing
    /// texture, bad indices, non-finite coordinates, a facing outside 0 to 2, a missing parent
    /// folder or differing textures all throw before the destination is replaced.
    /// </summary>
    public static void Write(string path, SceneData scene, ProjectSettings settings)
    {
        ArgumentNullException.ThrowIfNull(scene);ArgumentNullException.ThrowIfNull(settings);
        // The report and the axis choices below handle only facings 0, 1 and 2, so any other value
        // is rejected before any file work.
        if (settings.ExportOrientation is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(settings.ExportOrientation));
        // Compare only the portrait photo surface: lettering is deliberately excluded from the
        // texture and therefore could not share the same UV mapping as the flat reference.
        var current = CopySurface(scene); double minDepth = current.Portrait.Vertices.Min(p => p.Z), maxDepth = current.Portrait.Vertices.Max(p => p.Z), flatPlane = minDepth + (maxDepth - minDepth) / 2;
        // The flat copy keeps X and Y and puts every portrait vertex on the midpoint of the
        // current depth range. With extremes 0.81234012 and 2.97654321 the plane is 0.81234012 +
        // 2.16420309 / 2 = 1.894441665. Copying the already compacted current gives the same
        // vertex order and indices, so the two OBJ files differ only in depth.
        var flat = CopySurface(current); for (int i = 0; i < flat.Portrait.Vertices.Count; i++) { var p = flat.Portrait.Vertices[i]; flat.Portrait.Vertices[i] = new(p.X, p.Y, flatPlane); }
        // The parent folder must already exist because the staging file is written there;
        // GetFullPath resolves a relative path against the current directory.
        string outputPath = Path.GetFullPath(path), parent = Path.GetDirectoryName(outputPath)!; if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("Choose an existing folder for the comparison ZIP.");
        // The staging name is unique per call and sits in the destination folder, so the final
        // move stays within one folder. The workspace holds the loose files that become the ZIP
        // contents.
        string temp = Path.Combine(parent, ".keepsake-banding-" + Guid.NewGuid().ToString("N") + ".tmp"); var workspace = Directory.CreateTempSubdirectory("TalmeLor-banding-");
        try
        {
            // Both copies use the same facing, so any difference between the two files can only
            // come from the flattened depth.
            var oriented = ExportProfiles.Orient(current, settings.ExportOrientation); var orientedFlat = ExportProfiles.Orient(flat, settings.ExportOrientation);
            // Each OBJ gets its own folder because its MTL and PNG are written beside it, and
            // TextureHash expects exactly one PNG per folder.
            string currentDir = Path.Combine(workspace.FullName, "A-current-surface"), flatDir = Path.Combine(workspace.FullName, "B-flat-depth-reference"); Directory.CreateDirectory(currentDir); Directory.CreateDirectory(flatDir);
            TexturedObj.Write(Path.Combine(currentDir, "A-current-surface.obj"), oriented); TexturedObj.Write(Path.Combine(flatDir, "B-flat-depth-reference.obj"), orientedFlat);
            // The textures are compared by hash. On a mismatch the exception skips the ZIP step,
            // and the finally block removes the workspace and any staging file, so no comparison
            // ZIP is saved.
            string currentTexture = TextureHash(currentDir), flatTexture = TextureHash(flatDir); if (!StringComparer.Ordinal.Equals(currentTexture, flatTexture)) throw new InvalidDataException("The comparison textures differ; no comparison ZIP was saved.");
            // The span passed to the report is measured on the unoriented copy.
            // UTF8Encoding(false) writes the text without a byte-order mark.
            File.WriteAllText(Path.Combine(workspace.FullName, "README.txt"), Report(oriented, orientedFlat, settings, flatPlane, maxDepth - minDepth, currentTexture), new System.Text.UTF8Encoding(false));
            File.WriteAllText(Path.Combine(workspace.FullName, "settings-snapshot.json"), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            // CreateNew fails rather than reuse an existing staging file. Passing false for
            // includeBaseDirectory puts both folders, the README and the snapshot at the ZIP root,
            // which gives eight entries.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) System.IO.Compression.ZipFile.CreateFromDirectory(workspace.FullName, stream, System.IO.Compression.CompressionLevel.Optimal, false);
            // The destination is overwritten only once the ZIP stream has been closed; any earlier
            // failure leaves an existing file there untouched.
            File.Move(temp, outputPath, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); workspace.Delete(true); }
    }
    /// <summary>
    /// Builds a compact scene holding only the vertices reached by the texture's front triangles,
    /// plus the lettering, with the triangles and UVs re-indexed to match. For example, front
    /// indices {2,5,7,2,7,9} give ordered vertices [2,5,7,9], the remap 2→0, 5→1, 7→2, 9→3, and the
    /// triangles {0,1,2,0,2,3}. Vertices used only by other triangles are dropped.
    /// </summary>
    static SceneData CopySurface(SceneData source)
    {
        var texture = source.Texture ?? throw new InvalidOperationException("Build a portrait before exporting the banding comparison.");
        // An empty list or a count that is not a multiple of three cannot form whole triangles, so
        // it is rejected.
        if (texture.FrontIndices.Length == 0 || texture.FrontIndices.Length % 3 != 0) throw new InvalidDataException("The portrait has no complete photo surface to compare.");
        // Each front index must address both a portrait vertex and a UV entry. The lettering
        // indices are checked too because the lettering is carried over as it stands.
        if (texture.FrontIndices.Any(i => i < 0 || i >= source.Portrait.Vertices.Count || i >= texture.UV.Length) || source.Text.Indices.Count % 3 != 0 || source.Text.Indices.Any(i => i < 0 || i >= source.Text.Vertices.Count)) throw new InvalidDataException("The scene contains invalid mesh indices.");
        // Sorting the distinct indices keeps the source's relative vertex order: vertex k of the
        // copy is the k-th lowest source index that a front triangle uses.
        var ordered = texture.FrontIndices.Distinct().OrderBy(x => x).ToArray(); var remap = ordered.Select((original, index) => (original, index)).ToDictionary(p => p.original, p => p.index);
        var copy = new SceneData(); copy.Portrait.Vertices.AddRange(ordered.Select(i => source.Portrait.Vertices[i])); copy.Portrait.Indices.AddRange(texture.FrontIndices.Select(i => remap[i])); copy.Text.Add(source.Text);
        // The UVs are taken in the same order as the vertices, so each compacted vertex keeps its
        // own texture coordinate.
        var uv = ordered.Select(i => texture.UV[i]).ToArray();
        // The finiteness check runs after compaction, so only vertices that reach the output, and
        // the lettering, are tested.
        if (copy.Portrait.Vertices.Concat(copy.Text.Vertices).Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) || uv.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y))) throw new InvalidDataException("The scene contains non-finite coordinates.");
        // The copy refers to the same image object as the source and stores the remapped triangle
        // list as its front indices. A second pass through CopySurface therefore validates again
        // and keeps the same order.
        copy.Texture = new() { Image = texture.Image, UV = uv, FrontIndices = copy.Portrait.Indices.ToArray() };
        return copy;
    }
    /// <summary>
    /// Single throws unless the folder holds exactly one PNG. The result is the file's SHA-256 as
    /// lowercase hex, which Write compares ordinally.
    /// </summary>
    static string TextureHash(string directory)
    {
        using var stream = File.OpenRead(Directory.GetFiles(directory, "*.png").Single());
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
    /// <summary>
    /// Numbers are formatted with the invariant culture, so the text reads the same whatever the
    /// current culture is.
    /// </summary>
    static string Report(SceneData current, SceneData flat, ProjectSettings settings, double plane, double span, string hash)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine($"Keepsakes3d {AppVersion.Current} — matched Photo OBJ banding comparison"); b.AppendLine();
        b.AppendLine("Extract the entire ZIP before importing either OBJ. Keep each OBJ beside its MTL and PNG.");
        b.AppendLine("A-current-surface keeps the current portrait depth. B-flat-depth-reference uses the same portrait silhouette, triangles, UV mapping and exact photo pixels on one plane. Lettering is identical in both files.");
        b.AppendLine("Only portrait depth coordinates and the corresponding surface normals differ. No noise, extra smoothing, tone change, mirrored facing, point jitter or laser commands were added.");
        b.AppendLine(); b.AppendLine(ExportProfiles.FacingNote(settings.ExportOrientation));
        // The report treats file Z as the portrait depth for facing 0 and file Y otherwise, and
        // gives the negated plane for facing 1. For example, a plane of 1.894441665 under facing 1
        // is reported as Y = -1.894442.
        string flatAxis = settings.ExportOrientation == 0 ? "Z" : "Y"; double flatValue = settings.ExportOrientation == 1 ? -plane : plane;
        b.AppendLine(FormattableString.Invariant($"Current portrait depth span: {span:0.######} mm. Flat reference: file {flatAxis} = {flatValue:0.######} mm (midpoint of the current portrait depth range)."));
        b.AppendLine("File axis " + flatAxis + " is the portrait depth direction. Overall file bounds can still include lettering depth.");
        b.AppendLine("A photo-surface bounds: " + Bounds(current));
        b.AppendLine("B photo-surface bounds: " + Bounds(flat));
        // Dividing the index counts by three is exact because CopySurface has already enforced
        // whole triangles.
        b.AppendLine(FormattableString.Invariant($"Both surfaces: {current.Portrait.Vertices.Count} vertices, {current.Portrait.Indices.Count / 3} triangles; lettering: {current.Text.Vertices.Count} vertices, {current.Text.Indices.Count / 3} triangles."));
        // The null-forgiving access is safe here because CopySurface sets a texture on every copy
        // it returns.
        b.AppendLine(FormattableString.Invariant($"Photo pixels: {current.Texture!.Image.PixelWidth} x {current.Texture.Image.PixelHeight}. The exported PNG includes the same 16-column lettering strip in both copies."));
        b.AppendLine("Verified identical PNG SHA-256: " + hash);
        b.AppendLine("OBJ coordinate precision: 0.000001 mm; UV precision: 0.000000001. No laser-layer quantization is applied by this export.");
        // The threshold equals the six-decimal coordinate precision of the OBJ, so a span at or
        // below it cannot show as relief in the files.
        if (span <= 0.000001) b.AppendLine("The current portrait is already flat. These files do not provide a relief-versus-flat comparison; rebuild with relief if that is the intended test.");
        b.AppendLine(); b.AppendLine("HOW TO COMPARE");
        b.AppendLine("1. Inspect the PNG itself at 100% zoom. Record any lines already visible there.");
        b.AppendLine("2. Import A and B separately in ComMarker with Texture Image enabled. Use identical texture, scale, facing and point-generation settings. Check dimensions: the flat reference intentionally has zero portrait depth. Do not auto-fit it differently.");
        b.AppendLine("3. Compare ComMarker's generated-point previews before processing. Save both previews and record the software version, XY/Z spacing, grayscale settings, layers and marking times. This ZIP's settings snapshot records Keepsakes3d controls, not the machine's settings.");
        b.AppendLine("4. If you choose to engrave comparison samples, use matching material, placement, machine settings and viewing light. Label which file produced each result. Follow the machine's normal material and focus procedure; this package supplies no recommended laser parameters.");
        b.AppendLine(); b.AppendLine("INTERPRETING THE RESULT");
        b.AppendLine("Bands that appear only with A suggest the relief-to-point or layer-sampling path needs attention. Bands in both outputs leave the common texture, point-generation and physical process as possible causes. A clean PNG with bands in the generated preview directs the next check to the receiving software. Clean previews with bands only in the crystal direct the next check to physical processing. None of these comparisons alone proves a cause.");
        b.AppendLine("Keepsakes3d point-cloud spacing, dithering and layer controls are not embedded in Photo OBJ; the receiving software generates its own points. The flat reference is a diagnostic surface, not a depth improvement. Actual banding reduction still requires a matched software and hardware test.");
        return b.ToString();
    }
    /// <summary>
    /// Covers only the portrait vertices, which leaves the lettering out. It reports the minimum
    /// and maximum on each axis with up to six decimals in the invariant culture.
    /// </summary>
    static string Bounds(SceneData scene) { var v = scene.Portrait.Vertices; return string.Format(System.Globalization.CultureInfo.InvariantCulture, "X {0:0.######} to {1:0.######}, Y {2:0.######} to {3:0.######}, Z {4:0.######} to {5:0.######} mm.", v.Min(p => p.X), v.Max(p => p.X), v.Min(p => p.Y), v.Max(p => p.Y), v.Min(p => p.Z), v.Max(p => p.Z)); }
}
