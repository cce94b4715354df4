/*
 * Checks, through the check callback, that machine destinations map to fixed export extensions and
 * facings and that each destination survives a project save and reload. It also checks that saved
 * projects carry the compatibility version matching their export format. Project files are written
 * under output and reopened as zip archives to read Version from settings.json directly.
 * Out-of-range machine profiles must make ProjectFile.Load throw InvalidDataException. The export
 * note text for profile 6 is checked for its wording per file type.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media.Media3D;

namespace TalmeLor;

internal static class MachineCompatibilityTests
{
    public static void Run(Action<bool, string> check, string output)
    {
        // Indices 0 to 4 must keep these extensions in this order; destinations 1 and 2 both map
        // to .ply.
        string[] legacyFormats = [".obj", ".ply", ".ply", ".xyz", ".stl"];
        check(Enumerable.Range(0, legacyFormats.Length).Select(ExportProfiles.ExtensionFor).SequenceEqual(legacyFormats),
            "Existing destination indices retain their original export formats");
        check(ExportProfiles.ExtensionFor(5) == ".dxf" && ExportProfiles.ExtensionFor(6) == ".obj",
            "New destinations select DXF points and V5 Photo OBJ separately");
        check(ExportProfiles.PointFileFilter.Contains("*.dxf"), "Both manual point dialogs offer DXF through the shared filter");
        for (int defaultFacing = 0; defaultFacing < 3; defaultFacing++)
        {
            // For profiles 5 and 6, the orientation returned must equal the requested facing, for
            // each of 0, 1 and 2.
            check(ExportProfiles.OrientationFor(6, defaultFacing) == defaultFacing && ExportProfiles.OrientationFor(5, defaultFacing) == defaultFacing,
                $"Untested V5 and generic DXF keep explicit facing {defaultFacing}");
        }
        for (int destination = 0; destination < ExportProfiles.MachineNames.Length; destination++)
        {
            var settings = new ProjectSettings { MachineProfile = destination, ExportOrientation = 2, ExportFormat = ExportProfiles.ExtensionFor(destination) };
            string projectPath = Path.Combine(output, $"machine-profile-{destination}.k3dproj");
            // A 4×4 image with 4 bytes per pixel gives 64 bytes, plus a 16-byte mask. All 255s
            // give non-empty content.
            ProjectFile.Save(projectPath, new ProjectData(Enumerable.Repeat((byte)255, 4*4*4).ToArray(), Enumerable.Repeat((byte)255, 16).ToArray(), 4, 4, settings, null));
            var reopened = ProjectFile.Load(projectPath).Settings;
            check(reopened.MachineProfile == destination && reopened.ExportOrientation == 2 && reopened.ExportFormat == settings.ExportFormat, $"Destination {destination}, file format and facing survive project reopening");
            // Reading settings.json from the zip gives the Version value as stored, which the
            // loaded settings do not expose.
            using var archiveForVersion = ZipFile.OpenRead(projectPath);
            using var preferences = archiveForVersion.GetEntry("settings.json")!.Open();
            int version = JsonSerializer.Deserialize<ProjectFile.Envelope>(preferences)!.Version;
            // Destinations 0 to 4 must keep a version of 9 or lower, while 5 and 6 need exactly
            // 10.
            check(destination < 5 ? version <= 9 : version == 10, $"Destination {destination} uses the correct backward-compatibility version marker");
        }
        string uppercaseDxfPath = Path.Combine(output, "uppercase-dxf-project.k3dproj");
        // Apart from the uppercase .DXF format, this project uses default settings. It shows that
        // the version choice ignores extension case.
        ProjectFile.Save(uppercaseDxfPath, new ProjectData(new byte[4*4*4], new byte[16], 4, 4, new ProjectSettings { ExportFormat = ".DXF" }, null));
        using var uppercaseArchive = ZipFile.OpenRead(uppercaseDxfPath);
        using var uppercasePreferences = uppercaseArchive.GetEntry("settings.json")!.Open();
        check(JsonSerializer.Deserialize<ProjectFile.Envelope>(uppercasePreferences)!.Version == 10, "Uppercase DXF exports also receive a new-format project marker");
        // -1 and MachineNames.Length are the nearest invalid values on each side of the range.
        // Save still writes them, and only the reload must reject them.
        foreach (int invalid in new[] { -1, ExportProfiles.MachineNames.Length })
        {
            string path = Path.Combine(output, $"invalid-machine-profile-{invalid}.k3dproj");
            ProjectFile.Save(path, new ProjectData(new byte[4*4*4], new byte[16], 4, 4, new ProjectSettings { MachineProfile = invalid }, null));
            bool rejected = false;
            try { ProjectFile.Load(path); } catch (InvalidDataException) { rejected = true; }
            check(rejected, $"Unknown machine profile {invalid} rejected on load");
        }
        var scene = new SceneData();
        scene.Points.AddRange([new Point3D(-1, 2, .25), new Point3D(3, 4, .75)]);
        var v5Settings = new ProjectSettings { MachineProfile = 6, ExportOrientation = 0 };
        // The two points added above must be reported as "Exported point count: 2".
        string dxfReport = ExportProfiles.Note(v5Settings, scene, ".dxf");
        check(dxfReport.Contains("Exported point count: 2") && dxfReport.Contains("3D POINT entities") && dxfReport.Contains("not confirmed"), "V5 DXF report preserves counts and does not claim crystal compatibility");
        check(!dxfReport.Contains("test this Photo OBJ") && dxfReport.Contains("no photo texture"), "Point-file report never supplies textured-model instructions");
        check(ExportProfiles.Note(v5Settings, scene, ".stl").Contains("shape only"), "V5 STL report distinguishes shape-only output");
    }
}
