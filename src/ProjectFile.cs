/*
 * Stores a project as a zip archive. It holds settings.json, the photo as a PNG, a raw mask, and
 * optionally a depth grid, depth brush edits and per-cell photo tone. Save writes everything to a
 * ".tmp" sibling and only moves it over the target once the archive is closed, so a failed save
 * leaves the existing file untouched. Load range-checks every setting and reads the photo's size
 * from its header before decoding it. It then requires every depth-related entry to match the
 * depth grid's cell count. ProjectSettings is the JSON-serialized settings bag and also derives
 * the crystal size.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;

namespace TalmeLor;

public static class ProjectFile
{
    /// <summary>
    /// Root object of settings.json. A file whose JSON has no Version property reads back as 1
    /// because of the initializer.
    /// </summary>
    public sealed class Envelope
    {
        public int Version { get; set; } = 1;
        public ProjectSettings Settings { get; set; } = new();
    }

    public static void Save(string path, ProjectData data)
    {
        // Sibling path in the same folder, so the final File.Move stays on the same volume.
        string temporary = path + ".tmp";
        try
        {
            using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                using (var stream = zip.CreateEntry("settings.json").Open())
                {
                    Envelope envelope = new() { Settings = data.Settings };
                    // Records the newest feature level the project uses, and the first matching
                    // test wins. Default settings with no depth give 1, because FaceFeather
                    // defaults to .3 and ExportOrientation to 1. A project with only ToneBrush set
                    // and a 3000-pixel-wide photo gets 6, not 5, because the tone brush test comes
                    // first. With Depth null, the lifted Width and Height comparisons are false.
                    envelope.Version = data.Settings.PreserveDepthDetail || data.Settings.EngravingPeakTone != 1 || data.Settings.EngravingGamma != 1
                        || data.Depth?.Width > 1000 || data.Depth?.Height > 1000 ? 11
                        : data.Settings.MachineProfile >= ExportProfiles.DxfProfile || string.Equals(data.Settings.ExportFormat, ".dxf", StringComparison.OrdinalIgnoreCase) ? 10
                        : data.Settings.NameBold || data.Settings.NameItalic || data.Settings.MessageBold || data.Settings.MessageItalic ? 9
                        : data.Settings.FaceSoftContrast || data.Settings.FaceRotation != 0 || data.Settings.FaceFeather != 0.3 || data.Settings.FaceWhiteness != 0 ? 8
                        : data.Settings.FlatPhoto || data.Settings.ExportOrientation == 2 ? 7
                        : data.Settings.ToneBrush is not null ? 6
                        : data.Width > 2048 || data.Height > 2048 ? 5
                        : data.Settings.FaceToneEnabled || data.Settings.PortraitLayers > 1 ? 4
                        : data.Settings.PhotoDetailMm > 0 ? 3
                        : data.Depth?.BrushEdits is not null ? 2 : 1;
                    JsonSerializer.Serialize(stream, envelope);
                }
                // Pixels must hold Width*Height*4 bytes in Bgra32 order, with a stride of Width*4.
                BitmapSource source = BitmapSource.Create(data.Width, data.Height, 96, 96, PixelFormats.Bgra32, null, data.Pixels, data.Width * 4);
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(source));
                // The PNG is encoded into memory first and then copied into the zip entry.
                using (var ms = new MemoryStream())
                {
                    encoder.Save(ms); ms.Position = 0;
                    using var entry = zip.CreateEntry("photo.png").Open();
                    ms.CopyTo(entry);
                }
                // Written with no header. Load reads exactly width*height bytes back, so the mask
                // length must equal the photo's pixel count.
                using (var stream = zip.CreateEntry("mask.bin").Open()) stream.Write(data.Mask);
                if (data.Depth != null)
                {
                    // Layout is an int32 width, an int32 height, width*height mask bytes, then one
                    // float per cell, all little-endian as BinaryWriter writes them.
                    using var writer = new BinaryWriter(zip.CreateEntry("depth.bin").Open());
                    writer.Write(data.Depth.Width); writer.Write(data.Depth.Height); writer.Write(data.Depth.Mask);
                    foreach (float value in data.Depth.Depth) writer.Write(value);
                }
                // Only reached when Depth is non-null, because the pattern fails on null. If
                // validation throws, the save aborts and the finally block deletes the partial
                // temp file.
                if (data.Depth?.BrushEdits is float[] edits)
                {
                    DepthEditing.Validate(edits, data.Depth.Depth.Length);
                    using var writer = new BinaryWriter(zip.CreateEntry("depth-brush.bin").Open());
                    foreach (float value in edits) writer.Write(value);
                }
                // No length prefix is written; Load assumes the depth grid's cell count.
                if (data.Depth?.Luma is float[] luma)
                {
                    using var writer = new BinaryWriter(zip.CreateEntry("luma.bin").Open());
                    foreach (float value in luma) writer.Write(value);
                }
            }
            // Runs after the using block has disposed the archive, so the moved file is a complete
            // zip.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only removes
            // leftovers from a failed save.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static ProjectData Load(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        // Throws for a missing entry. It also rejects any entry whose uncompressed Length exceeds
        // 150,000,000 bytes before opening it.
        Stream Entry(string name)
        {
            var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"Missing {name}.");
            if (entry.Length > 150_000_000) throw new InvalidDataException("Project entry is too large.");
            return entry.Open();
        }
        using (var settingsStream = Entry("settings.json"))
        {
            Envelope envelope = JsonSerializer.Deserialize<Envelope>(settingsStream) ?? throw new InvalidDataException("Invalid project.");
            // Accepts exactly the version numbers Save can write, 1 through 11.
            if (envelope.Version is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11)) throw new InvalidDataException("Unsupported project version.");
            ProjectSettings s = envelope.Settings;
            PortraitStudio.Validate(s);
            foreach (double value in new[] { s.LocalContrast, s.HighlightProtection })
                if (!double.IsFinite(value) || value < 0 || value > 1) throw new InvalidDataException("Invalid portrait enhancement setting.");
            foreach (double value in new[] { s.CustomWidth, s.CustomHeight, s.CustomDepth })
                if (!double.IsFinite(value) || value < 20 || value > 150)
                    throw new InvalidDataException("Custom crystal dimensions must be between 20 and 150 mm.");
            foreach ((double value, double min, double max) in new[] {
                (s.PhotoGamma, 0.4, 2.5), (s.BlackPoint, 0, 0.4), (s.WhitePoint, 0.6, 1), (s.Sharpness, 0, 2), (s.OffsetZ, -21.5, 21.5) })
                if (!double.IsFinite(value) || value < min || value > max) throw new InvalidDataException("Invalid fine-tuning setting.");
            // PointSpacing may be 0; any other value must lie between .04 and .50.
            if (!double.IsFinite(s.PointSpacing) || s.PointSpacing != 0 && (s.PointSpacing < .04 || s.PointSpacing > .50) ||
                s.DepthSmoothing is < 0 or > 3 || s.MachineProfile < 0 || s.MachineProfile >= ExportProfiles.MachineNames.Length ||
                s.ExportOrientation is < 0 or > 2)
                throw new InvalidDataException("Invalid point spacing or export setting.");
            if (!double.IsFinite(s.PhotoContrast) || s.PhotoContrast < .5 || s.PhotoContrast > 2 ||
                !double.IsFinite(s.PhotoBrightness) || s.PhotoBrightness < .5 || s.PhotoBrightness > 1.5)
                throw new InvalidDataException("Invalid photo tone settings.");
            // Name is capped at 80 characters and Message at 120.
            if (s.Crystal is < 0 or > 1 || s.Layout is < 0 or > 2 || s.Detail is < 0 or > 2 ||
                s.NamePosition is < 0 or > 1 || s.MessagePosition is < 0 or > 1 || s.Name.Length > 80 || s.Message.Length > 120)
                throw new InvalidDataException("Invalid project settings.");
            foreach ((double value, double min, double max) in new[] {
                (s.NameSize,1,10), (s.MessageSize,1,8), (s.NameDepth,.3,5), (s.MessageDepth,.3,5), (s.Width,20,100), (s.Height,20,100), (s.Depth,1,35),
                (s.OffsetX,-22,22), (s.OffsetY,-50,50) })
                if (!double.IsFinite(value) || value < min || value > max) throw new InvalidDataException("Project contains invalid dimensions.");
            int width, height;
            byte[] pixels;
            using Stream photoStream = Entry("photo.png");
            // Project files are loaded without writing an untrusted temporary PNG.
            using MemoryStream photo = new();
            // The PNG is buffered in a seekable MemoryStream because it is read twice: once for
            // the header, then again for the full decode.
            photoStream.CopyTo(photo); photo.Position = 0;
            // The frame header gives the size without decoding the pixels, so the limit below is
            // checked before the whole image is decoded.
            BitmapFrame header = BitmapDecoder.Create(photo, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            width = header.PixelWidth; height = header.PixelHeight; photo.Position = 0;
            // Each edge must be 2 to 4096 pixels, which caps the pixel buffer at 4096*4096*4 =
            // 67,108,864 bytes.
            if (width is < 2 or > 4096 || height is < 2 or > 4096) throw new InvalidDataException("Invalid photo dimensions.");
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad makes EndInit decode everything immediately, while the memory stream is still
            // open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = photo;
            image.EndInit();
            // Converts whatever format the PNG uses into Bgra32, the same layout Save expects.
            FormatConvertedBitmap converted = new(image, PixelFormats.Bgra32, null, 0);
            pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            byte[] mask = new byte[width * height];
            // ReadExactly throws if the entry is shorter than width*height; any extra trailing
            // bytes are ignored.
            using (var maskStream = Entry("mask.bin")) maskStream.ReadExactly(mask);
            DepthMeshResult? depth = null;
            if (zip.GetEntry("depth.bin") != null)
            {
                using var reader = new BinaryReader(Entry("depth.bin"));
                int depthWidth = reader.ReadInt32(), depthHeight = reader.ReadInt32();
                // Bounds are checked before the mask and value arrays are allocated from these
                // sizes.
                if (depthWidth is < 2 or > DepthQuality.MaxEdge || depthHeight is < 2 or > DepthQuality.MaxEdge) throw new InvalidDataException("Invalid depth grid.");
                byte[] depthMask = reader.ReadBytes(depthWidth * depthHeight);
                // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing,
                // so the length is checked here.
                if (depthMask.Length != depthWidth * depthHeight) throw new InvalidDataException("Truncated depth mask.");
                float[] values = new float[depthWidth * depthHeight];
                byte[] previewValues = new byte[depthWidth * depthHeight * 4];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = reader.ReadSingle();
                    if (!float.IsFinite(values[i]) || values[i] is < 0 or > 1) throw new InvalidDataException("Invalid depth value.");
                    // Builds a grey preview from the depth value with the mask byte as alpha. For
                    // example, depth 0.5 gives (byte)127.5 = 127 in the blue, green and red
                    // channels.
                    previewValues[i*4] = previewValues[i*4+1] = previewValues[i*4+2] = (byte)(values[i]*255); previewValues[i*4+3] = depthMask[i];
                }
                depth = new DepthMeshResult { Width = depthWidth, Height = depthHeight, Mask = depthMask, Depth = values, PreviewBgra = previewValues };
                if (zip.GetEntry("depth-brush.bin") is { } brushEntry)
                {
                    // The entry must hold exactly one 4-byte float per cell. For example, a 100 by
                    // 80 grid needs 32,000 bytes.
                    if (brushEntry.Length != (long)depthWidth * depthHeight * 4) throw new InvalidDataException("Invalid depth brush size.");
                    using var brushReader = new BinaryReader(Entry("depth-brush.bin"));
                    float[] edits = new float[depthWidth * depthHeight];
                    for (int i = 0; i < edits.Length; i++) edits[i] = brushReader.ReadSingle();
                    DepthEditing.Validate(edits, depthWidth * depthHeight);
                    depth.BrushEdits = edits;
                }
                // The luma length is not checked up front; a short entry makes ReadSingle throw
                // EndOfStreamException. Brush edits and luma are only read when depth.bin exists.
                if (zip.GetEntry("luma.bin") != null)
                {
                    using var lumaReader = new BinaryReader(Entry("luma.bin"));
                    depth.Luma = new float[depthWidth * depthHeight];
                    for (int i = 0; i < depth.Luma.Length; i++)
                    {
                        float value = lumaReader.ReadSingle();
                        if (!float.IsFinite(value) || value is < 0 or > 1) throw new InvalidDataException("Invalid photo tone.");
                        depth.Luma[i] = value;
                    }
                }
            }
            // The returned settings object is the deserialized one, unchanged by the validation
            // above.
            return new ProjectData(pixels, mask, width, height, s, depth);
        }
    }
}

/// <summary>ProjectSettings.Layout values: LayoutCombo index 0 is the portrait alone.</summary>
public static class LayoutMode { public const int Portrait = 0; }

/// <summary>
/// Serialized as JSON by System.Text.Json. Keys missing from an older file keep these initializer
/// values. Load enforces the ranges, for example Layout 0–2, Crystal 0–1 and ExportOrientation 0–2.
/// </summary>
public sealed class ProjectSettings
{
    public string Name { get; set; } = "";
    public string Message { get; set; } = "";
    public string NameFont { get; set; } = "Segoe UI";
    public string MessageFont { get; set; } = "Segoe UI";
    public double NameSize { get; set; } = 5;
    public double MessageSize { get; set; } = 3;
    public double NameDepth { get; set; } = 1;
    public double MessageDepth { get; set; } = .7;
    public double Width { get; set; } = 90;
    public double Height { get; set; } = 90;
    public double Depth { get; set; } = 6;
    public int Detail { get; set; } = 2;
    public double PhotoContrast { get; set; } = 1;
    public double PhotoBrightness { get; set; } = 1;
    public double PhotoGamma { get; set; } = 1;
    public double WhitePoint { get; set; } = 1;
    public double Sharpness { get; set; } = .35;
    public double DepthGamma { get; set; } = 1;
    public double DepthNear { get; set; } = 1;
    public bool PreserveDepthDetail { get; set; }
    public bool FlatPhoto { get; set; }
    /// <summary>
    /// A value of 2 raises the saved version to at least 7.
    /// </summary>
    public int ExportOrientation { get; set; } = 1;
    public string Backend { get; set; } = "";
    public string ExportFormat { get; set; } = ".stl";
    public float[]? ToneBrush { get; set; }
    public double FaceRotation { get; set; }
    public double FaceWhiteness { get; set; }
    public bool FaceSoftContrast { get; set; }
    public bool FaceToneEnabled { get; set; }
    public double FaceShadows { get; set; }
    public double FaceHighlights { get; set; }
    public bool StaggerLayers { get; set; }
    /// <summary>
    /// Any value other than 1 raises the saved version to 11, as do EngravingGamma and
    /// PreserveDepthDetail.
    /// </summary>
    public double EngravingPeakTone { get; set; } = 1;
    public double EngravingGamma { get; set; } = 1;
    public double FaceFeather { get; set; } = .3;
    public double FaceAspect { get; set; } = 1;
    public double FaceX { get; set; } = .5;
    public double FaceY { get; set; } = .45;
    public double FaceWidth { get; set; } = .4;
    public double FaceHeight { get; set; } = .55;
    public double FaceContrast { get; set; } = 1;
    public int PortraitLayers { get; set; } = 1;
    public double LayerSpacing { get; set; } = .06;
    public double LayerTone { get; set; } = 1;
    public double PhotoDetailMm { get; set; }
    public int Crystal { get; set; }
    public bool CustomCrystal { get; set; }
    public double CustomWidth { get; set; } = 50;
    public double CustomHeight { get; set; } = 50;
    public double CustomDepth { get; set; } = 50;
    public bool FillPortrait { get; set; }
    public int Layout { get; set; } = 2;
    public bool NameBold { get; set; }
    public bool NameItalic { get; set; }
    public bool MessageBold { get; set; }
    public bool MessageItalic { get; set; }
    public int NamePosition { get; set; }
    public int MessagePosition { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double BlackPoint { get; set; }
    public double LocalContrast { get; set; }
    public double HighlightProtection { get; set; }
    public bool RepairDepthSpikes { get; set; }
    public bool SoftenDepthRidges { get; set; }
    public double DepthFar { get; set; }
    public double DepthCurve { get; set; }
    public int PointPattern { get; set; }
    public double ToneCutoff { get; set; }
    /// <summary>
    /// Defaults to 0, which is the one value Load accepts outside .04–.50.
    /// </summary>
    public double PointSpacing { get; set; }
    public int DepthSmoothing { get; set; }
    public bool InvertDepth { get; set; }
    public double OffsetZ { get; set; }
    public int MachineProfile { get; set; }
    /// <summary>
    /// The derived crystal size uses the custom dimensions when CustomCrystal is set. Otherwise it
    /// is 50 by 50 by 50, except CrystalHeight, which is 100 when Crystal is 1.
    /// </summary>
    public double CrystalWidth => CustomCrystal ? CustomWidth : 50;
    public double CrystalHeight => CustomCrystal ? CustomHeight : Crystal == 1 ? 100 : 50;
    public double CrystalDepth => CustomCrystal ? CustomDepth : 50;
}
