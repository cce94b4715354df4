/*
 * Exercises face-tone, layered-print and validation behaviour through a check callback that
 * receives each pass/fail outcome with its message. The first part uses a synthetic 64 × 64 depth
 * fixture, and the second part runs only when "--detail-project <path>" is on the command line.
 * The synthetic part changes the fixture's Luma and Mask arrays in place, so later assertions
 * depend on the order of earlier ones. The project part builds scenes and writes PNG, OBJ, PLY,
 * bundle and project files into the output folder. It then reloads what it saved, compares points
 * exactly, and ends by opening and closing the face editor window.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Text.Json;

namespace TalmeLor;

internal static class PortraitEnhancementTests
{
    /// <summary>
    /// Fills the depth result's photo-resolution fields from the project so point generation
    /// samples photo pixels. Pixels are read as BGRA, four bytes per pixel. Luma uses the Rec. 709
    /// weights on red (offset 2), green (1) and blue (0), scaled to 0..1, so a pure white pixel
    /// gives 1.0. Every loaded project passes through this before building, so original and
    /// reopened scenes are generated from the same inputs.
    /// </summary>
    private static void Hydrate(ProjectData p)
    {
        var d = p.Depth; d.PhotoWidth = p.Width; d.PhotoHeight = p.Height; d.PhotoMask = p.Mask;
        d.PhotoLuma = new float[p.Width * p.Height];
        for (int i = 0; i < d.PhotoLuma.Length; i++)
            d.PhotoLuma[i] = (0.2126f * p.Pixels[i * 4 + 2] + 0.7152f * p.Pixels[i * 4 + 1] + 0.0722f * p.Pixels[i * 4]) / 255f;
    }
    /// <summary>
    /// check is called once per assertion with the outcome and a description; output is the folder
    /// that the real-project stage writes into.
    /// </summary>
    public static void Run(System.Action<bool, string> check, string output)
    {
        // The ±3 Z bound checked later for the layer stack is half of this Depth of 6; Sharpness 0
        // keeps neighbourhood sharpening from altering the fixture's tones.
        var baseline = new ProjectSettings { Layout = LayoutMode.Portrait, Depth = 6, PointSpacing = 0.2, Sharpness = 0 };
        int n = 64 * 64;
        var depth = new DepthMeshResult {
            Width = 64, Height = 64,
            Mask = Enumerable.Repeat((byte)255, n).ToArray(),
            Depth = Enumerable.Repeat(0.5f, n).ToArray(),
            Luma = new float[n],
            PreviewBgra = new byte[n * 4]
        };
        // A horizontal gradient: luma is 0 in the left column and 1 in the right (x = 21 gives
        // 21/63 ≈ 0.33). The grid therefore sees every tone, and the top-left pixel is black.
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) depth.Luma[y * 64 + x] = x / 63f;
        var plain = SceneBuilder.Build(depth, baseline);
        // Region-weighted tone adjustment: exact outside the portrait selection, headroom preserved at high tones.
        var tone = PortraitEnhancements.Clone(baseline); tone.FaceToneEnabled = true; tone.FaceContrast = 1.4; tone.FaceShadows = .15; tone.FaceHighlights = .5;
        // Coordinates are normalized to 0..1, so (.01, .01) is the top-left corner, and the
        // comparison is exact equality, not a tolerance.
        check(PortraitEnhancements.FaceTone(.6, .01, .01, tone) == .6, "Face adjustment leaves outside hair tones exactly unchanged");
        check(PortraitEnhancements.FaceTone(.3, .5, .45, tone) < .3, "Face contrast deepens midtone shadows inside selection");
        check(PortraitEnhancements.FaceTone(.95, .5, .45, tone) < .95, "Face highlight shoulder preserves headroom");
        // Probes x = .5 + FaceWidth/2, which is the selection's horizontal edge if it is centred
        // at x = .5; influence there must be effectively zero so the feathered falloff has no
        // step.
        check(PortraitEnhancements.FaceWeight(.5 + tone.FaceWidth / 2, .45, tone) < 1e-12, "Face selection has zero influence at feather boundary");
        var pointTone = SceneBuilder.Build(depth, tone);
        // Tone must reach the point cloud while Portrait.Vertices, the depth mesh, must match the
        // untoned build exactly.
        check(!pointTone.Points.SequenceEqual(plain.Points) && pointTone.Portrait.Vertices.SequenceEqual(plain.Portrait.Vertices), "Face tones alter generated points without changing depth geometry");
        // A stride of 64 bytes for 64 columns reads one byte per pixel into the n-byte buffers.
        // Index 0 is the black, out-of-selection corner, which must stay the same while some other
        // pixel changes.
        var before = new byte[n]; var after = new byte[n]; plain.Texture.Image.CopyPixels(before, 64, 0);
        pointTone.Texture.Image.CopyPixels(after, 64, 0);
        check(before[0] == after[0] && !before.SequenceEqual(after), "Face adjustment reaches export texture and leaves outside unchanged");
        var disabled = PortraitEnhancements.Clone(tone); disabled.FaceToneEnabled = false;
        // The clone keeps every face value but turns the flag off, so the values alone must have
        // no effect on the points.
        check(SceneBuilder.Build(depth, disabled).Points.SequenceEqual(plain.Points), "Disabling face tones restores original point cloud exactly");

        // Enhanced layered printing is a separate conversion; adding layers must not silently
        // change the existing Photo OBJ texture or mesh.
        var layered = PortraitEnhancements.Clone(tone); layered.PortraitLayers = 3; layered.LayerTone = 1.2; layered.StaggerLayers = true;
        var stack = SceneBuilder.Build(depth, layered);
        // Distinct() fails the check if any layer emits a point identical to another one.
        check(stack.Points.Count > pointTone.Points.Count && stack.Points.Distinct().Count() == stack.Points.Count, "Layered conversion produces distinct additional points");
        check(stack.Points.All(p => p.Z >= -3 && p.Z <= 3), "Layer stack stays inside portrait depth envelope");
        check(stack.Points.SequenceEqual(SceneBuilder.Build(depth, layered).Points), "Layered conversion is deterministic");
        var stackTexture = new byte[n]; stack.Texture.Image.CopyPixels(stackTexture, 64, 0);
        check(stackTexture.SequenceEqual(after) && stack.Portrait.Vertices.SequenceEqual(pointTone.Portrait.Vertices), "Portrait layer settings do not silently change Photo OBJ texture or mesh");
        int[] layerCounts = new int[3];
        // Each pass overwrites the fixture luma with one uniform level (.1, .5, then .9) and
        // counts layer points for an 8 × 8 area at depth 6; the counts must rise strictly. The
        // luma is left at .9 afterwards.
        for (int level = 0; level < 3; level++)
        {
            Array.Fill(depth.Luma, new[] { .1f, .5f, .9f }[level]);
            layerCounts[level] = PortraitEnhancements.GenerateLayers(depth, new ProjectSettings { PortraitLayers = 3, PointSpacing = .2, Sharpness = 0 }, 0, 0, 64, 64, 8, 8, 0, 0, 6).Count;
        }
        check(layerCounts[0] < layerCounts[1] && layerCounts[1] < layerCounts[2], "Layer point counts increase with photo brightness");
        // From here the fixture is all black, then all white with an empty mask. These in-place
        // changes are never undone, so the oversize checks below run on a fully masked-out
        // fixture.
        Array.Fill(depth.Luma, 0); check(PortraitEnhancements.GenerateLayers(depth, layered, 0, 0, 64, 64, 8, 8, 0, 0, 6).Count == 0, "Black areas produce no layered points");
        Array.Fill(depth.Luma, 1); Array.Fill(depth.Mask, (byte)0);
        check(PortraitEnhancements.GenerateLayers(depth, layered, 0, 0, 64, 64, 8, 8, 0, 0, 6).Count == 0, "Cutout background produces no layered points");
        // Only InvalidDataException counts as rejection; any other exception type propagates out
        // of Run.
        bool rejected = false; try { PortraitEnhancements.Validate(new ProjectSettings { FaceWidth = double.NaN }); }
        catch (InvalidDataException) { rejected = true; } check(rejected, "Invalid face settings rejected before processing");
        // A 150 by 150 area at the fixture's 0.2 spacing may still be under the limit. The retry at
        // spacing 0.04 gives roughly 3750 by 3750 cells per layer, which must be refused before
        // arrays are allocated.
        rejected = false; try { PortraitEnhancements.GenerateLayers(depth, layered, 0, 0, 64, 64, 150, 150, 0, 0, 6); }
        catch (InvalidOperationException) { rejected = true; }
        // The finer retry runs only when the first call was not refused; a refusal from either
        // call passes.
        if (!rejected)
        {
            var fine = PortraitEnhancements.Clone(layered); fine.PointSpacing = .04;
            try { PortraitEnhancements.GenerateLayers(depth, fine, 0, 0, 64, 64, 150, 150, 0, 0, 6); }
            catch (InvalidOperationException) { rejected = true; }
        }
        check(rejected, "Oversized layered grids are rejected before allocation");

        // Optional validation with a real exported project.
        var args = Environment.GetCommandLineArgs();
        // The real-project stage needs "--detail-project" followed by a path. A trailing flag
        // without a path also skips it, and skipping returns silently rather than failing a check.
        int di = Array.IndexOf(args, "--detail-project");
        if (di < 0 || di + 1 >= args.Length) return;
        var project = ProjectFile.Load(args[di + 1]); Hydrate(project);
        // The before texture is built with face tones off. The same settings are then re-enabled
        // with a fixed selection and tone values for the after texture.
        project.Settings.FaceToneEnabled = false;
        var untonedScene = SceneBuilder.Build(project.Depth, project.Settings);
        PortraitStudio.SavePng(Path.Combine(output, "face-texture-before.png"), untonedScene.Texture.Image);
        project.Settings.FaceToneEnabled = true;
        project.Settings.FaceX = .535; project.Settings.FaceY = .455; project.Settings.FaceWidth = .36; project.Settings.FaceHeight = .55;
        project.Settings.FaceContrast = 1.2; project.Settings.FaceShadows = .08; project.Settings.FaceHighlights = .35;
        var toned = SceneBuilder.Build(project.Depth, project.Settings);
        PortraitStudio.SavePng(Path.Combine(output, "face-texture-after.png"), toned.Texture.Image);
        MeshExport.Write(Path.Combine(output, "TalmeLor-face-test.obj"), ExportProfiles.Orient(toned, project.Settings.ExportOrientation));
        string bundlePath = Path.Combine(output, "TalmeLor-Face-Tones-ComMarker.zip");
        ComMarkerBundle.Write(bundlePath, ExportProfiles.Orient(toned, project.Settings.ExportOrientation), project.Settings);
        using (var zip = ZipFile.OpenRead(bundlePath))
        {
            using var objReader = new StreamReader(zip.GetEntry("TalmeLor.obj")!.Open());
            var obj = objReader.ReadToEnd();
            // Follows the bundle's own references rather than fixed names: the mtllib line names
            // the MTL entry, and its map_Kd line names the texture. Substring(7) drops the
            // seven-character keyword plus space. First throws if a line is missing, and the !
            // dereference throws if an entry is absent, so a broken bundle ends Run with an
            // exception rather than a failed check.
            string material = obj.Split('\n').First(l => l.StartsWith("mtllib ")).Substring(7).Trim();
            using var mtlReader = new StreamReader(zip.GetEntry(material)!.Open());
            var mtl = mtlReader.ReadToEnd();
            string texture = mtl.Split('\n').First(l => l.StartsWith("map_Kd ")).Substring(7).Trim();
            check(zip.GetEntry(texture) != null && zip.GetEntry("READ-ME.txt") != null, "ComMarker bundle contains matching OBJ, MTL, PNG and handoff instructions");
        }
        string projectPath = Path.Combine(output, "My-Keepsake-Face-Tones.k3dproj");
        ProjectFile.Save(projectPath, project);
        var reopened = ProjectFile.Load(projectPath); Hydrate(reopened);
        // SequenceEqual compares every coordinate exactly, so reopening must reproduce the points
        // bit for bit.
        check(reopened.Settings.FaceX == .535 && reopened.Settings.FaceToneEnabled && SceneBuilder.Build(reopened.Depth, reopened.Settings).Points.SequenceEqual(toned.Points), "Face settings and resulting points survive save/reopen");

        // Three staggered layers at spacing .06 exercise the layered path on real data;
        // FaceContrast is still 1.2 from above and is saved with this project.
        project.Settings.PortraitLayers = 3; project.Settings.PointSpacing = .06; project.Settings.LayerTone = 1.3; project.Settings.StaggerLayers = true;
        var layeredScene = SceneBuilder.Build(project.Depth, project.Settings);
        string layerProject = Path.Combine(output, "My-Keepsake-Layered-Test.k3dproj");
        ProjectFile.Save(layerProject, project);
        var layeredReopen = ProjectFile.Load(layerProject); Hydrate(layeredReopen);
        check(layeredReopen.Settings.PortraitLayers == 3 && SceneBuilder.Build(layeredReopen.Depth, layeredReopen.Settings).Points.SequenceEqual(layeredScene.Points), "Layered settings and exact points survive save/reopen");
        // The project file is itself a zip whose settings.json entry carries the format number.
        using (var zip = ZipFile.OpenRead(layerProject)) using (var stream = zip.GetEntry("settings.json")!.Open())
        using (var json = JsonDocument.Parse(stream)) check(json.RootElement.GetProperty("Version").GetInt32() == 4, "Enhanced project uses format 4 to prevent silent loss in older apps");
        string ply = Path.Combine(output, "layered-test.ply");
        MeshExport.Write(ply, ExportProfiles.Orient(layeredScene, 1));
        // The PLY header's vertex count must equal the generated count; only the first ten lines
        // are searched.
        check(File.ReadLines(ply).Take(10).Any(l => l == "element vertex " + layeredScene.Points.Count), "PLY exports exact generated point count");
        // Renders the points into an 800 × 800 BGRA byte buffer, so the stride passed to
        // BitmapSource.Create is 800 × 4 bytes.
        var layeredImage = CloudRaster.Render(layeredScene.Points.Select(p => new CloudPoint(p.X, p.Y, p.Z)).ToArray(), 800, 800, 50, 0, 0, .06, .65, default, 0, true);
        PortraitStudio.SavePng(Path.Combine(output, "layered-tone-preview.png"), BitmapSource.Create(800, 800, 96, 96, PixelFormats.Bgra32, null, layeredImage, 800 * 4));

        // The window receives the reopened settings. UpdateLayout after Show gives it real
        // ActualWidth and ActualHeight, which the RenderTargetBitmap capture needs after the brush
        // and refinement smoke tests.
        var ui = new FaceToneWindow(project.Pixels, project.Mask, project.Width, project.Height, layeredReopen.Settings);
        ui.Show();
        ui.UpdateLayout();
        ui.BrushSmokeTest(output, check);
        ui.RefinementSmokeTest(output, check);
        var bitmap = new RenderTargetBitmap((int)ui.ActualWidth, (int)ui.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(ui); PortraitStudio.SavePng(Path.Combine(output, "face-editor.png"), bitmap); ui.Close();
        // FaceContrast was 1.2 when the window opened and must still be 1.2 after Close.
        check(layeredReopen.Settings.FaceContrast == 1.2, "Opening and cancelling face editor preserves caller settings");
    }
}
