/*
 * Runs the export note end to end on a small hand-built scene, checking its counts, sizes and
 * texture dimensions against each other and against files written through MeshExport. Each
 * condition goes to the check callback with a description, and output is the folder for the
 * written OBJ, MTL, PNG and STL files. Settings are changed in place as the run goes on, so later
 * checks depend on the profile, orientation and flat-photo values set before them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

internal static class ExportReportTests
{
    public static void Run(Action<bool, string> check, string output)
    {
        // The distinctive summary text and the count 987654 must never appear in a Photo OBJ note;
        // the "never presents Keepsake cloud counts" check below relies on that.
        var scene = new SceneData { Summary = "INTERNAL-CLOUD-SUMMARY 987654 points", TextPointCount = 2 };
        // Vertices 0 to 3 form a front quad at Z 0.5 and 4 to 7 a back quad at Z -2. Vertex 8 is
        // referenced by no index, so it must stay out of every count and bound.
        scene.Portrait.Vertices.AddRange(new[]
        {
            new Point3D(0,0,0.5), new Point3D(2,0,0.5), new Point3D(2,3,0.5), new Point3D(0,3,0.5),
            new Point3D(0,0,-2), new Point3D(2,0,-2), new Point3D(2,3,-2), new Point3D(0,3,-2),
            new Point3D(999,999,999)
        });
        // The first two triangles are the front face; the last two use only back vertices, so they
        // appear in STL counts but not in Photo OBJ counts.
        scene.Portrait.Indices.AddRange(new[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6 });
        scene.Text.Vertices.AddRange(new[] { new Point3D(4,0,.5), new Point3D(5,0,.5), new Point3D(4,1,.5) });
        scene.Text.Indices.AddRange(new[] { 0, 1, 2 });
        scene.Points.AddRange(new[] { new Point3D(0,0,0), new Point3D(1,0,0), new Point3D(0,2,.25), new Point3D(1,2,.25) });
        // A 4 x 3 Gray8 image has a stride of 4 bytes and 12 bytes in all.
        var photo = BitmapSource.Create(4, 3, 96, 96, PixelFormats.Gray8, null, Enumerable.Repeat((byte)128, 12).ToArray(), 4);
        photo.Freeze();
        // One UV per portrait vertex, nine in all; FrontIndices repeat the first six portrait
        // indices.
        scene.Texture = new PortraitTexture { Image = photo, UV = Enumerable.Repeat(new Point(.5, .5), 9).ToArray(), FrontIndices = new[] { 0, 1, 2, 0, 2, 3 } };
        // Orientation 0 leaves the scene unrotated and makes Note report Y as height.
        var s = new ProjectSettings { ExportOrientation = 0, MachineProfile = 0, PointSpacing = .075, PortraitLayers = 3 };

        var objReport = ExportProfiles.Note(s, scene, ".obj");
        check(objReport.Contains("Photo texture area: 4 x 3 pixels") && objReport.Contains("Exported PNG atlas: 20 x 3 pixels"), "Photo OBJ report separates the actual photo area from exported texture padding");
        // Front vertices 0 to 3 plus 3 lettering vertices give 7. X spans 0 to 5 because the
        // lettering reaches X 5, and every one of these vertices has Z 0.5, so the Z size is 0.
        check(objReport.Contains("7 vertices, 3 triangles") && objReport.Contains("Exported size X x Y x Z: 5 x 3 x 0 mm"), "Photo OBJ report counts only exported front geometry and lettering");
        check(!objReport.Contains("INTERNAL-CLOUD-SUMMARY") && !objReport.Contains("987654") && !objReport.Contains("Exported point count:"), "Photo OBJ report never presents Keepsake cloud counts as ComMarker export data");
        check(objReport.Contains("ComMarker creates its own points") && objReport.Contains("not a prediction of those points"), "Photo OBJ report explains that the machine resamples the objReport and texture");
        var obj = Path.Combine(output, "report-photo.obj");
        MeshExport.Write(obj, scene);
        var lines = File.ReadAllLines(obj);
        // Matching "v " excludes "vt" texture-coordinate lines.
        check(lines.Count(x => x.StartsWith("v ")) == 7 && lines.Count(x => x.StartsWith("f ")) == 3, "Photo OBJ report counts match the serialized vertices and triangles");
        // Follows mtllib to the MTL and its map_Kd line to the PNG, as an importer would;
        // Substring(7) drops the keyword and its space.
        var mtl = lines.Single(x => x.StartsWith("mtllib ")).Substring(7);
        var png = File.ReadAllLines(Path.Combine(output, mtl)).Single(x => x.StartsWith("map_Kd ")).Substring(7);
        using (var stream = File.OpenRead(Path.Combine(output, png)))
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            check(frame.PixelWidth == 20 && frame.PixelHeight == 3, "Photo OBJ report dimensions match the actual PNG atlas");
        }
        var stl = ExportProfiles.Note(s, scene, ".stl");
        // Eight referenced portrait vertices plus three lettering vertices give 11, with vertex 8
        // left out. (12 + 3) / 3 gives 5 triangles, and Z runs from -2 to 0.5.
        check(stl.Contains("11 referenced scene vertices, 5 triangles") && stl.Contains("Exported size X x Y x Z: 5 x 3 x 2.5 mm"), "STL report includes backing triangles but ignores unreferenced vertices");
        check(stl.Contains("Shape-only mesh") && !stl.Contains("Import the OBJ") && !stl.Contains("Photo texture area:"), "STL handoff never instructs users to load an OBJ texture");
        var shape = Path.Combine(output, "report-shape.stl");
        MeshExport.Write(shape, scene);
        // A binary STL starts with an 80-byte header followed by a 32-bit triangle count.
        using (var reader = new BinaryReader(File.OpenRead(shape))) { reader.ReadBytes(80); check(reader.ReadUInt32() == 5, "STL report triangle count matches the binary file"); }
        foreach (var format in new[] { ".ply", ".xyz", ".dxf" })
        {
            var report = ExportProfiles.Note(s, scene, format);
            check(report.Contains("Exported point count: 4. Lettering points: 2.") && report.Contains("Exported size X x Y x Z: 1 x 2 x 0.25 mm"), $"{format} handoff reports exported point bounds and counts");
            check(report.Contains("no photo texture, per-point grayscale values or triangle mesh") && report.Contains("support for this point-file format must be confirmed"), $"{format} report states point payload and unverified ComMarker compatibility");
        }
        var geometryOnly = new SceneData();
        geometryOnly.Portrait.Add(scene.Portrait);
        var noTexture = ExportProfiles.Note(s, geometryOnly, ".obj");
        check(noTexture.Contains("Plain OBJ geometry") && !noTexture.Contains("Texture Image enabled"), "OBJ without a texture gets a shape-only handoff");
        check(ExportProfiles.Note(s, scene, ".glb").Contains("Shape-only mesh"), "GLB report does not claim a photographic texture");
        s.MachineProfile = 1;
        // With profile 1, an OBJ matches none of the specific cases in MachineNote and gets the
        // generic text.
        check(ExportProfiles.Note(s, scene, ".ply").Contains("import this PLY") && !ExportProfiles.Note(s, scene, ".obj").Contains("import this PLY"), "xTool PLY instructions appear only for a PLY export");
        s.MachineProfile = 6;
        var sculpfunObj = ExportProfiles.Note(s, scene, ".obj");
        check(sculpfunObj.Contains("SGD Laser generates its own points") && sculpfunObj.Contains("retains your selected facing") && sculpfunObj.Contains("not been verified"), "V5 Photo OBJ report identifies resampling and unverified facing");
        check(!sculpfunObj.Contains("ComMarker"), "V5 handoff does not give ComMarker-specific import instructions");
        s.ExportOrientation = 1;
        // Orientation 1 moves front Z 0.5 to Y -0.5 and Y 0 to 3 onto Z 0 to 3, giving 5 x 0 x 3.
        var changed = ExportProfiles.Note(s, ExportProfiles.Orient(scene, 1), ".obj");
        check(changed.Contains("Exported size X x Y x Z: 5 x 0 x 3 mm") && changed.Contains("Front -Y"), "Handoff bounds follow the chosen orientation without changing its meaning");
        s.FlatPhoto = true;
        // PortraitLayers is still 3 here, so reporting 1 shows the flat-photo override.
        check(ExportProfiles.Note(s, scene, ".xyz").Contains("Portrait layers: 1."), "Flat photo report does not claim retained relief-layer settings were exported");
        check(ExportProfiles.Note(s, new SceneData(), ".xyz").Contains("Exported bounds: empty"), "Empty exports have explicit empty bounds instead of invalid numeric statistics");
        var rejected = false; try { ExportProfiles.Note(s, scene, ".pdf"); } catch (ArgumentException) { rejected = true; }
        check(rejected, "Export reports reject unsupported formats");
        // Saved so the finally block restores it and later code runs under the original culture;
        // French formatting would write 0,075.
        var culture = CultureInfo.CurrentCulture;
        try { CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR"); check(ExportProfiles.Note(s, scene, ".XYZ").Contains("spacing setting: 0.075 mm"), "Report measurement formatting is invariant and file extensions are case-insensitive"); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
