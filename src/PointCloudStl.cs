/*
 * Turns a point cloud into a ZIP of files for inner engraving and renders the same points as a
 * preview image. The STL writer turns each point into a tiny flat triangle in binary STL.
 * WriteBundle writes that STL, a DXF of the same points and a text note into a fresh temp folder.
 * It zips them to a uniquely named file beside the destination, then moves that file over the
 * destination, so the destination changes only once the archive is complete. PointRasterizer
 * projects the points onto a view plane and splats each one as a Gaussian into a translucent white
 * bitmap.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Media.Media3D;

namespace TalmeLor;

// Experimental point-cloud STL export for inner engraving. Photo tone is
// carried by dot density; this is not a grayscale portrait texture model.
public static class PointCloudStl
{
    // Each point becomes a 0.01 x 0.01 mm flat stamp whose centroid is the
    // intended dot; the stamp is written as two identical binary-STL records.
    public const int RecordsPerPoint = 2;
    public const double StampWidthMm = 0.01;
    public const double StampHeightMm = 0.01;

    // Binary STL: 80-byte header, UInt32 triangle count, then 50 bytes per
    // record. Every point is two identical triangles: a -Z face normal,
    // three vertex coordinates and an unused zero attribute field.
    public static void Write(Stream destination, IReadOnlyList<Point3D> points)
    {
        // An empty list is rejected before the header, so no triangle-less STL is ever produced.
        if (points.Count == 0) throw new ArgumentException("There are no generated points to export.", nameof(points));
        // The record count is computed as uint so large clouds do not
        // overflow Int32; checked arithmetic still rejects anything too big.
        uint triangles = checked((uint)points.Count * RecordsPerPoint);
        // All coordinates are validated before anything is written, so an
        // invalid cloud throws instead of producing a partial file.
        foreach (Point3D p in points)
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z) ||
                Math.Abs(p.X) > 1000 || Math.Abs(p.Y) > 1000 || Math.Abs(p.Z) > 1000)
                throw new ArgumentException("Point coordinates must be finite and within 1000 mm of the origin.", nameof(points));
        // leaveOpen lets disposing the writer flush without closing the caller's stream;
        // WriteBundle closes the file through its own using.
        using var writer = new BinaryWriter(destination, Encoding.UTF8, leaveOpen: true);
        void Vertex(double x, double y, double z)
        {
            // BinaryWriter emits each float little-endian, so one vertex is 12 bytes.
            writer.Write((float)x); writer.Write((float)y); writer.Write((float)z);
        }
        // The 80-byte header is left all zero.
        writer.Write(new byte[80]);
        writer.Write(triangles);
        foreach (Point3D point in points)
        {
            // Round coordinates to float32 (what BinaryWriter emits) before
            // offsetting, so the stamp vertices stay consistent around the
            // stored centre.
            double x = (float)point.X, y = (float)point.Y, z = (float)point.Z;
            // Both records carry the same bytes; the second is not offset or rotated.
            for (int duplicate = 0; duplicate < RecordsPerPoint; duplicate++)
            {
                // Face normal (0, 0, -1), 12 bytes.
                writer.Write(0f); writer.Write(0f); writer.Write(-1f);
                // The y offsets -6.66714e-3, +3.33309e-3 and +3.33309e-3 sum to about -1e-8, and
                // the x offsets cancel, so the centroid sits on (x, y). The triangle spans 0.01 mm
                // across and about 0.01 mm top to bottom.
                Vertex(x, y - 6.66714e-3, z);
                Vertex(x - 5.00011e-3, y + 3.33309e-3, z);
                Vertex(x + 5.00011e-3, y + 3.33309e-3, z);
                // Zero attribute count closes the record: 12 + 36 + 2 = 50 bytes.
                writer.Write((ushort)0);
            }
        }
    }

    /// <summary>
    /// Builds the text of the note shipped in the ZIP: point and record counts, format explanation,
    /// import checks, then the shared point and settings summary.
    /// </summary>
    public static string Note(SceneData scene, ProjectSettings settings)
    {
        var note = new StringBuilder();
        note.AppendLine($"Keepsakes3d {AppVersion.Current} — experimental ComMarker point-cloud STL");
        // The count is multiplied as long inside checked, so even very large clouds report the
        // true record count.
        note.AppendLine($"Intended engraving points: {scene.Points.Count}. STL triangle records: {checked(scene.Points.Count * (long)RecordsPerPoint)} (two identical records per point).");
        note.AppendLine("This is a triangle-centroid compatibility encoding, not a connected portrait surface. Each stamp is 0.01 x 0.01 mm and has clockwise vertex order and a unit-length -Z normal, matching the supplied Lumepoint point-only reference. Intended dots are the stamp centroids; the paired records must not become two laser hits.");
        note.AppendLine("No Lumepoint engine, model or code is included. Keepsakes3d generates the points and independently writes this interchange file.");
        note.AppendLine();
        note.AppendLine("IMPORT CHECK — BEFORE ANY ENGRAVING");
        note.AppendLine("Extract the ZIP. Import Keepsakes3d-point-test-v2.stl in the point-cloud / inner-engraving workflow. No Texture Image is needed. The supplied Lumepoint file confirms the binary stamp layout only; machine interpretation still needs verification.");
        note.AppendLine("Compare dimensions, orientation and face tone with the Keepsakes3d point preview. Your ComMarker version has no confirmed point counter or DXF import; a preview alone cannot establish the processed laser targets. Compare against a known-working Lumepoint import before another full portrait engraving.");
        note.AppendLine("This exact STL encoding has not been verified in your ComMarker version or on hardware. A compatible import may preserve the intended dot distribution; it does not guarantee removal of physical banding. No laser settings or motion commands are supplied.");
        note.AppendLine("The DXF contains exactly one POINT entity per generated dot for independent file inspection; it is not an import option in your ComMarker version. The STL has no grayscale texture; photo tone is represented by dot density. Included lettering uses the existing generated text points.");
        note.AppendLine();
        note.AppendLine("POINT DATA AND SETTINGS (shared with the accompanying DXF)");
        // The settings summary is appended last and no newline is added after it.
        note.Append(ExportProfiles.Note(settings, scene, ".dxf"));
        return note.ToString();
    }

    public static void WriteBundle(string path, SceneData orientedScene, ProjectSettings settings)
    {
        // The temporary ZIP is named from the full destination path, so it lands in the same
        // folder and the final move is a rename there.
        string destination = Path.GetFullPath(path);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Each export gets its own GUID-named temp folder, so concurrent exports do not mix files.
        string folder = Path.Combine(Path.GetTempPath(), "Keepsakes3d-point-export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            using (var stream = File.Create(Path.Combine(folder, "Keepsakes3d-point-test-v2.stl")))
                Write(stream, orientedScene.Points);
            DxfPointExport.Write(Path.Combine(folder, "Keepsakes3d-point-reference.dxf"), orientedScene.Points,
                p => new DxfPoint(p.X, p.Y, p.Z));
            File.WriteAllText(Path.Combine(folder, "READ-BEFORE-IMPORT.txt"), Note(orientedScene, settings));
            // includeBaseDirectory false puts the three files at the archive root; the GUID-based
            // temporary name is new, so the archive never overwrites an existing file.
            ZipFile.CreateFromDirectory(folder, temporary, CompressionLevel.Optimal, false);
            // overwrite true replaces an existing destination only after the archive has been
            // fully written.
            File.Move(temporary, destination, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; after a failure the
            // partial ZIP is removed. The staging folder is deleted recursively either way.
            if (File.Exists(temporary)) File.Delete(temporary);
            Directory.Delete(folder, true);
        }
    }
}

// Previews physical dots, not an image: each dot adds a compact Gaussian focus.
public static class PointRasterizer
{
    /// <summary>
    /// Orthographic view centred on target, with viewWidth model units spanning the image width.
    /// The first textPointCount points are treated as lettering and get their own dot weight.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource Render(IReadOnlyList<Point3D> points, int width, int height, double viewWidth, double yaw, double pitch, double spacing, int textPointCount = 0, Point3D target = default)
    {
        // Sizes are clamped to 1–1600 pixels, which also bounds the energy and pixel buffers.
        width = Math.Clamp(width, 1, 1600); height = Math.Clamp(height, 1, 1600);
        double yawRadians = yaw * Math.PI / 180, pitchRadians = pitch * Math.PI / 180;
        // At yaw 0 and pitch 0, right is (1,0,0) and up is (0,1,0), so the view looks straight at
        // the XY plane.
        var right = new Vector3D(Math.Cos(yawRadians), 0, -Math.Sin(yawRadians));
        var up = new Vector3D(-Math.Sin(yawRadians) * Math.Sin(pitchRadians), Math.Cos(pitchRadians), -Math.Cos(yawRadians) * Math.Sin(pitchRadians));
        double scale = width / viewWidth;
        var energy = new float[width * height];
        // The blur is in pixels. With spacing 0.1, viewWidth 50 and width 500, scale is 10. The
        // blur is then 0.7, clamped to 0.75, the weight is 0.72, and the radius is ceil(1.5) = 2,
        // giving a 5 x 5 window.
        double blurRadius = Math.Clamp(spacing * scale * 0.7, 0.75, 2.2);
        // The weight grows with the square of on-screen spacing, roughly the pixel area each dot
        // covers, so density reads the same across zoom until the clamp applies.
        double portraitWeight = Math.Clamp(spacing * scale * spacing * scale * 0.72, 0.001, 7.0);
        int radius = (int)Math.Ceiling(blurRadius * 2);
        for (int index = 0; index < points.Count; index++)
        {
            Vector3D offset = points[index] - target;
            double x = width / 2.0 + Vector3D.DotProduct(offset, right) * scale;
            double y = height / 2.0 - Vector3D.DotProduct(offset, up) * scale;
            // Text dots weigh 0.0252 x scale²; at scale 10 that is 2.52.
            double dotWeight = index < textPointCount
                ? Math.Clamp(0.09 * scale * scale * 0.28, 0.001, 7)
                : portraitWeight;
            // Points whose whole window lies outside the image are skipped.
            if (x < -radius || y < -radius || x > width + radius || y > height + radius) continue;
            int centerX = (int)Math.Floor(x), centerY = (int)Math.Floor(y);
            for (int row = Math.Max(0, centerY - radius); row <= Math.Min(height - 1, centerY + radius); row++)
                for (int column = Math.Max(0, centerX - radius); column <= Math.Min(width - 1, centerX + radius); column++)
                {
                    // The +0.5 measures from pixel centres.
                    double dx = column + 0.5 - x, dy = row + 0.5 - y;
                    // This is a normalized 2D Gaussian, so each dot adds about dotWeight in total
                    // before edge clipping.
                    energy[row * width + column] += (float)(dotWeight * Math.Exp(-(dx * dx + dy * dy) / (2 * blurRadius * blurRadius)) / (2 * Math.PI * blurRadius * blurRadius));
                }
        }
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < energy.Length; i++)
        {
            // Alpha is 255 x min(0.98, energy x 1.3), so it tops out at 250; energy 0.5 gives 166.
            // Colour channels stay white.
            byte b = (byte)Math.Clamp(Math.Round(255 * Math.Min(0.98, energy[i] * 1.3)), 0, 255);
            pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = 255; pixels[i * 4 + 3] = b;
        }
        var bitmap = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing makes the bitmap immutable, so WPF allows it to be used from threads other than
        // the creator.
        bitmap.Freeze(); return bitmap;
    }
}
