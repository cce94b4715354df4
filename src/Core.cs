/*
 * Builds and exports triangle meshes, prepares photo pixels for a segmentation model and turns its
 * output into an alpha matte, and checks signed offline licenses. MeshData collects vertices and
 * index triples, merges meshes by offsetting indices, and converts to a frozen WPF geometry.
 * MeshExport picks a writer by file extension: mesh formats get the combined scene mesh and point
 * formats get the scene's point list. ModelPixels resamples a BGRA photo into a normalized planar
 * float array, then validates the model's logit map and scales its probabilities back to photo
 * size. OfflineLicense derives a machine code and accepts a license only when both its RSA-PSS
 * signature and its claims match.
 */
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TalmeLor;

public sealed class MeshData
{
    public List<Point3D> Vertices { get; } = new();
    /// <summary>
    /// Indices are read in triples, and each triple names three positions in Vertices as one
    /// triangle.
    /// </summary>
    public List<int> Indices { get; } = new();

    public void Tri(int a, int b, int c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    public void Add(MeshData other)
    {
        // Appended indices are shifted by the existing vertex count; e.g. with 4 vertices already
        // present, the other mesh's index 0 becomes 4.
        var offset = Vertices.Count;
        Vertices.AddRange(other.Vertices);
        Indices.AddRange(other.Indices.Select(i => i + offset));
    }

    public MeshGeometry3D ToWpf()
    {
        var m = new MeshGeometry3D
        {
            Positions = new Point3DCollection(Vertices),
            TriangleIndices = new Int32Collection(Indices)
        };
        // Freezing makes the geometry read-only, so WPF can share it across threads.
        m.Freeze();
        return m;
    }
}

public static class MeshExport
{
    public static void Write(string path, SceneData scene)
    {
        var m = scene.Combined;
        // The extension is compared case-insensitively. The guarded .obj case must stay above the
        // plain one, or textured scenes would be written without their texture.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".stl": Stl(path, m); break;
            case ".obj" when scene.Texture != null: TexturedObj.Write(path, scene); break;
            case ".obj": Obj(path, m); break;
            case ".glb": Glb(path, m); break;
            // PLY, XYZ and DXF write scene.Points rather than the combined mesh.
            case ".ply": Points(path, scene.Points, true); break;
            case ".xyz": Points(path, scene.Points, false); break;
            case ".dxf": DxfPointExport.Write(path, scene.Points, p => new(p.X, p.Y, p.Z)); break;
            default: throw new InvalidOperationException("Choose STL, OBJ, GLB, PLY, XYZ or DXF.");
        }
    }
    static void Stl(string path, MeshData m)
    {
        using var f = new BinaryWriter(File.Create(path));
        // Binary STL layout is an 80-byte header left as zeros and a uint32 triangle count. Each
        // triangle then has a normal, three float32 vertices and a two-byte attribute count.
        f.Write(new byte[80]);
        f.Write((uint)(m.Indices.Count / 3));
        for (int i = 0; i < m.Indices.Count; i += 3)
        {
            var a = m.Vertices[m.Indices[i]]; var b = m.Vertices[m.Indices[i + 1]]; var c = m.Vertices[m.Indices[i + 2]];
            // The normal follows the winding order a→b→c. Degenerate triangles keep their
            // near-zero vector instead of being divided by a zero length.
            var n = Vector3D.CrossProduct(b - a, c - a); if (n.LengthSquared > 1e-20) n.Normalize();
            f.Write((float)n.X); f.Write((float)n.Y); f.Write((float)n.Z);
            foreach (var p in new[] { a, b, c }) { f.Write((float)p.X); f.Write((float)p.Y); f.Write((float)p.Z); }
            f.Write((ushort)0);
        }
    }
    static void Obj(string path, MeshData m)
    {
        using var f = new StreamWriter(path, false, new UTF8Encoding(false));
        f.WriteLine("# Keepsake 3D; millimeters; centered at crystal origin; +Y up; +Z front");
        foreach (var v in m.Vertices) f.WriteLine(FormattableString.Invariant($"v {v.X:F6} {v.Y:F6} {v.Z:F6}"));
        // OBJ face indices are one-based, so each stored index is incremented.
        for (int i = 0; i < m.Indices.Count; i += 3) f.WriteLine($"f {m.Indices[i] + 1} {m.Indices[i + 1] + 1} {m.Indices[i + 2] + 1}");
    }
    static void Points(string path, List<Point3D> points, bool ply)
    {
        using var f = new StreamWriter(path, false, new UTF8Encoding(false));
        // The header's vertex count must equal the number of point lines written below.
        if (ply) f.WriteLine($"ply\nformat ascii 1.0\ncomment Keepsake 3D units millimeters\nelement vertex {points.Count}\nproperty float x\nproperty float y\nproperty float z\nend_header");
        foreach (var p in points) f.WriteLine(FormattableString.Invariant($"{p.X:F6} {p.Y:F6} {p.Z:F6}"));
    }
    static void Glb(string path, MeshData m)
    {
        int posBytes = m.Vertices.Count * 12, indBytes = m.Indices.Count * 4;
        // Dividing by 1000 turns millimeters into meters for glTF, and the POSITION accessor
        // requires these bounds. An empty vertex list makes Min throw.
        var min = new[] { m.Vertices.Min(p => p.X) / 1000, m.Vertices.Min(p => p.Y) / 1000, m.Vertices.Min(p => p.Z) / 1000 };
        var max = new[] { m.Vertices.Max(p => p.X) / 1000, m.Vertices.Max(p => p.Y) / 1000, m.Vertices.Max(p => p.Z) / 1000 };
        var json = JsonSerializer.Serialize(new
        {
            asset = new { version = "2.0", generator = "Keepsake 3D" },
            scene = 0,
            scenes = new[] { new { nodes = new[] { 0 } } },
            nodes = new[] { new { mesh = 0 } },
            meshes = new[] { new { primitives = new[] { new { attributes = new Dictionary<string, int> { ["POSITION"] = 0 }, indices = 1, mode = 4, material = 0 } } } },
            materials = new[] { new { doubleSided = true, pbrMetallicRoughness = new { baseColorFactor = new[] { 0.65, 0.82, 0.95, 1.0 }, metallicFactor = 0, roughnessFactor = 0.7 } } },
            buffers = new[] { new { byteLength = posBytes + indBytes } },
            bufferViews = new[] { new { buffer = 0, byteOffset = 0, byteLength = posBytes, target = 34962 }, new { buffer = 0, byteOffset = posBytes, byteLength = indBytes, target = 34963 } },
            accessors = new object[] { new { bufferView = 0, componentType = 5126, count = m.Vertices.Count, type = "VEC3", min, max }, new { bufferView = 1, componentType = 5125, count = m.Indices.Count, type = "SCALAR" } }
        });

        var jsonBytes = Encoding.UTF8.GetBytes(json);
        // Rounds the JSON length up to a multiple of four; e.g. 101 becomes 104, and the gap is
        // filled with spaces. The binary chunk needs no padding, since positions take 12 bytes and
        // indices 4 bytes each.
        int jsonPadded = jsonBytes.Length + 3 & ~3;
        using var f = new BinaryWriter(File.Create(path));
        // Writes the header magic, version 2, and the total file length: a 12-byte header, two
        // 8-byte chunk headers and both chunk bodies.
        f.Write(0x46546C67); f.Write(2); f.Write(12 + 8 + jsonPadded + 8 + posBytes + indBytes);
        f.Write(jsonPadded); f.Write(0x4E4F534A); f.Write(jsonBytes);
        for (int i = jsonBytes.Length; i < jsonPadded; i++) f.Write((byte)0x20);
        f.Write(posBytes + indBytes); f.Write(0x004E4942);
        foreach (var v in m.Vertices) { f.Write((float)(v.X / 1000)); f.Write((float)(v.Y / 1000)); f.Write((float)(v.Z / 1000)); }
        // Indices are written as uint32 to match the unsigned-int accessor declared in the JSON.
        foreach (var i in m.Indices) f.Write((uint)i);
    }
}

public static class ModelPixels
{
    /// <summary>
    /// Returns a channel-planar RGB array (all R, then all G, then all B), each plane size×size.
    /// Values are resampled bilinearly from the BGRA photo and normalized per channel.
    /// </summary>
    public static float[] PrepareRgb(byte[] bgra, int width, int height, int size)
    {
        if (width < 1 || height < 1 || bgra.Length != checked(width * height * 4) || size < 1 || size > 2048)
            throw new ArgumentException("Invalid input photo dimensions.");
        float[] mean = { 0.485f, 0.456f, 0.406f };
        float[] std = { 0.229f, 0.224f, 0.225f };
        var result = new float[3 * size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centers between the two grids; e.g. with width 4, size 2 and x 0 the
                // result is 0.5, which blends source columns 0 and 1 equally. Clamping keeps edge
                // samples inside the photo.
                double sx = Math.Clamp((x + 0.5) * width / size - 0.5, 0d, width - 1);
                double sy = Math.Clamp((y + 0.5) * height / size - 0.5, 0d, height - 1);
                int x0 = (int)sx, y0 = (int)sy;
                int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
                double fx = sx - x0, fy = sy - y0;
                for (int c = 0; c < 3; c++)
                {
                    // Channel index 2 - c reads the BGRA bytes in RGB order.
                    double top = Pixel(x0, y0, 2 - c) * (1 - fx) + Pixel(x1, y0, 2 - c) * fx;
                    double bottom = Pixel(x0, y1, 2 - c) * (1 - fx) + Pixel(x1, y1, 2 - c) * fx;
                    result[c * size * size + y * size + x] = ((float)(top * (1 - fy) + bottom * fy) - mean[c]) / std[c];
                }
            }
        return result;

        double Pixel(int x, int y, int channel)
        {
            int i = (y * width + x) * 4;
            double alpha = bgra[i + 3] / 255d;
            // Composites each pixel over a light gray of 0.92, so a fully transparent pixel yields
            // 0.92 in every channel.
            return bgra[i + channel] / 255d * alpha + 0.92 * (1 - alpha);
        }
    }

    public static void ValidateMap(float[] map, int width, int height)
    {
        // The shape must match exactly and every value must be finite before the map is used.
        if (width < 2 || height < 2 || map.Length != checked(width * height))
            throw new InvalidDataException("Unexpected model output shape.");
        foreach (var value in map)
            if (!float.IsFinite(value)) throw new InvalidDataException("The model returned invalid values.");
    }

    public static float Sigmoid(float value) =>
        value >= 0 ? (float)(1 / (1 + Math.Exp(-value))) : (float)(Math.Exp(value) / (1 + Math.Exp(value)));

    /// <summary>
    /// Produces one alpha byte per photo pixel: the model probability, resampled to photo size,
    /// multiplied by the photo's own alpha.
    /// </summary>
    public static byte[] Matte(float[] logits, int mw, int mh, byte[] bgra, int width, int height)
    {
        ValidateMap(logits, mw, mh);
        if (bgra.Length != checked(width * height * 4)) throw new ArgumentException("Invalid photo size.");
        var probabilities = Array.ConvertAll<float, float>(logits, Sigmoid);
        var alpha = new byte[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                double sx = Math.Clamp((x + 0.5) * mw / width - 0.5, 0d, mw - 1);
                double sy = Math.Clamp((y + 0.5) * mh / height - 0.5, 0d, mh - 1);
                int x0 = (int)sx, y0 = (int)sy;
                int x1 = Math.Min(x0 + 1, mw - 1), y1 = Math.Min(y0 + 1, mh - 1);
                double fx = sx - x0, fy = sy - y0;
                double top = probabilities[y0 * mw + x0] * (1 - fx) + probabilities[y0 * mw + x1] * fx;
                double bottom = probabilities[y1 * mw + x0] * (1 - fx) + probabilities[y1 * mw + x1] * fx;
                // E.g. a probability of 0.5 on an opaque pixel gives 127.5, which rounds to 128. A
                // transparent pixel stays 0 whatever the model returns.
                alpha[y * width + x] = (byte)Math.Clamp(Math.Round((top * (1 - fy) + bottom * fy) * bgra[(y * width + x) * 4 + 3]), 0d, 255d);
            }
        return alpha;
    }
}

public static class OfflineLicense
{
    public static string MachineCode()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var guid = key?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("Windows machine identity is unavailable.");
        // The prefixed GUID is hashed with SHA-256 and returned as 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("TalmeLor-v1|" + guid)));
    }

    public static bool Verify(string json, string publicKey, string machine)
    {
        // Any parse, decode, key or signature failure returns false instead of throwing.
        try
        {
            var license = JsonSerializer.Deserialize<SignedLicense>(json);
            if (license == null) return false;
            var payload = Convert.FromBase64String(license.Payload);
            var signature = Convert.FromBase64String(license.Signature);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            // The signature covers the raw payload bytes, so the claims are parsed only after it
            // verifies.
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return false;
            var claims = JsonSerializer.Deserialize<Claims>(payload);
            // The claims must name this product and this machine code, and the customer must not
            // be blank.
            return claims?.Product == "TalmeLor" && claims.Machine == machine && !string.IsNullOrWhiteSpace(claims.Customer);
        }
        catch
        {
            return false;
        }
    }

    public static bool ActivateIfRequired() => true;

    public static bool VerifyRetailFile(string path, string machine)
    {
        // The public key is PEM text embedded in the assembly; without it, no license verifies.
        using var stream = typeof(OfflineLicense).Assembly.GetManifestResourceStream("TalmeLor.LicensePublicKey");
        if (stream == null) return false;
        using var reader = new StreamReader(stream);
        // The file is read outside Verify's try block, so a missing or unreadable file throws
        // instead of returning false.
        return Verify(File.ReadAllText(path), reader.ReadToEnd(), machine);
    }

    public sealed record Claims(string Product, string Machine, string Customer);

    public sealed record SignedLicense(string Payload, string Signature);
}
