/*
 * Reads a portrait-only OBJ, limits vertex Y heights so the two ends of every triangle edge differ
 * by no more than twice their X–Z distance, recomputes vertex normals, and rewrites the file
 * replacing only the v and vn lines. The header, unified corner indices and a winding check that
 * every triangle normal points toward negative Y are verified before any work. The named material
 * and texture are copied beside the destination when it lies in another directory.
 */
using System.IO;
using System.Globalization;
using System.Windows.Media.Media3D;

namespace TalmeLor;

public static class RidgeExport
{
    public static void Write(string source, string destination)
    {
        string[] lines = File.ReadAllLines(source);
        if (lines[0] != "# Keepsake 3D photo portrait; millimeters; crystal center at origin" || lines.Any(l => l == "g Lettering"))
            throw new InvalidDataException("Expected a Keepsake upright portrait-only OBJ.");
        var positions = lines.Where(l => l.StartsWith("v ")).Select(l => { var p = ParseNumbers(l[2..]); return new Point3D(p[0], p[1], p[2]); }).ToArray();
        // Each corner such as "5/5/5" must repeat one index, while "5/6/5" throws; indices become
        // zero-based.
        var triangles = lines.Where(l => l.StartsWith("f ")).Select(l => l[2..].Split(' ').Select(t => { int[] r = [.. t.Split('/').Select(int.Parse)]; if (r.Length != 3 || r.Any(v => v != r[0])) throw new InvalidDataException("Expected unified indices"); return r[0] - 1; }).ToArray()).ToArray();
        var edges = new Dictionary<(int, int), double>();
        foreach (var t in triangles)
        {
            if (t.Length != 3) throw new InvalidDataException("Expected triangles");
            if (Vector3D.CrossProduct(positions[t[1]] - positions[t[0]], positions[t[2]] - positions[t[0]]).Y >= 0) throw new InvalidDataException("Expected front-facing Z-up portrait");
            // Keys use (min, max) so a shared edge is stored once; the limit ignores Y, so X 0.3
            // and Z 0.4 apart give 2 × 0.5 = 1.0.
            for (int i = 0; i < 3; i++) { int a = t[i], b = t[(i + 1) % 3]; var d = positions[a] - positions[b]; edges[(Math.Min(a, b), Math.Max(a, b))] = 2 * Math.Sqrt(d.X * d.X + d.Z * d.Z); }
        }
        double[] depth = DepthRidges.Limit(positions.Select(p => p.Y).ToArray(), [.. edges.Select(e => (e.Key.Item1, e.Key.Item2, e.Value))]);
        for (int i = 0; i < positions.Length; i++) positions[i].Y = depth[i];
        // Every edge is re-checked after limiting, with a 1e-7 tolerance.
        foreach (var e in edges) if (Math.Abs(depth[e.Key.Item1] - depth[e.Key.Item2]) > e.Value + 1e-7) throw new InvalidDataException("Slope validation failed");
        var normals = new Vector3D[positions.Length];
        foreach (var t in triangles)
        {
            // The unnormalised cross product is summed, so larger triangles weigh more in each
            // vertex normal.
            var normal = Vector3D.CrossProduct(positions[t[1]] - positions[t[0]], positions[t[2]] - positions[t[0]]);
            foreach (var i in t) normals[i] += normal;
        }
        for (int i = 0; i < normals.Length; i++) normals[i].Normalize();
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination))!;
        var sourceDirectory = Path.GetDirectoryName(Path.GetFullPath(source))!;
        Directory.CreateDirectory(directory);
        string mtllib = lines.Single(l => l.StartsWith("mtllib ")); string materialName = mtllib[7..];
        // Only bare file names are accepted; anything with a directory part is rejected.
        if (materialName != Path.GetFileName(materialName)) throw new InvalidDataException("Expected companion material");
        string sourceMaterial = Path.Combine(sourceDirectory, materialName);
        string mapKd = File.ReadLines(sourceMaterial).Single(l => l.StartsWith("map_Kd ")); string textureName = mapKd[7..];
        if (textureName != Path.GetFileName(textureName)) throw new InvalidDataException("Expected companion texture");
        // Beside the source OBJ the material and texture are already in place; a copy onto itself would throw.
        if (!string.Equals(directory, sourceDirectory, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(sourceMaterial, Path.Combine(directory, materialName), true);
            File.Copy(Path.Combine(sourceDirectory, textureName), Path.Combine(directory, textureName), true);
        }
        // Lines are written in source order, with counters walking positions and normals in file
        // order, so faces and other lines pass through unchanged.
        using var writer = new StreamWriter(destination);
        int v = 0, n = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith("v ")) { var p = positions[v++]; writer.WriteLine(FormattableString.Invariant($"v {p.X:F6} {p.Y:F6} {p.Z:F6}")); }
            else if (line.StartsWith("vn ")) { var normal = normals[n++]; writer.WriteLine(FormattableString.Invariant($"vn {normal.X:F9} {normal.Y:F9} {normal.Z:F9}")); }
            else writer.WriteLine(line);
        }
    }
    /// <summary>
    /// Splits on spaces, dropping empty entries, and parses with the invariant culture so a decimal
    /// point works under any locale.
    /// </summary>
    internal static double[] ParseNumbers(string s) => [.. s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture))];
}
