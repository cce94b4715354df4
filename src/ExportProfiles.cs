/*
 * Turns a finished scene into an export file plus a plain-text setup note written beside it. Write
 * first rotates the scene with Orient and applies the flat-photo step for OBJ output. It then
 * writes the mesh and builds the note from that same rotated scene, so the note's counts and
 * bounds match the file. Note picks a point-file report or a mesh report by extension, adds shared
 * tone and depth lines, and ends with a profile-specific paragraph from MachineNote. The lookup
 * methods map a profile index to its extension, recommended orientation and facing text, and the
 * name arrays use the same indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Media3D;

namespace TalmeLor;

/// <summary>Documented machine handoffs for complete, independently generated point files.</summary>
public static class ExportProfiles
{
    /// <summary>
    /// Profile indices double as positions in MachineNames; 5 is the DXF entry and 6 is the last
    /// entry, and each is handled separately in ExtensionFor, OrientationFor and MachineNote.
    /// </summary>
    public const int DxfProfile = 5;
    public const int SculpfunV5Profile = 6;

    /// <summary>
    /// Ordered by profile index, so entry n names the profile that ExtensionFor(n) and
    /// OrientationFor(n) handle; index 0 equals MachineProfile.ComMarkerB4.
    /// </summary>
    public static readonly string[] MachineNames =
    [
        "ComMarker Omni X / XE — Photo OBJ",
        "xTool F2 Ultra UV — PLY",
        "Other point-cloud software — PLY",
        "Other point-cloud software — XYZ",
        "Other mesh software — STL",
        "Other point-cloud software — DXF",
        "Sculpfun V5 / SGD Laser — Photo OBJ (test import)"
    ];

    /// <summary>
    /// Pairs alternate display text and wildcard pattern, the filter syntax of standard Windows
    /// file dialogs; only the three point formats are offered.
    /// </summary>
    public const string PointFileFilter = "PLY point cloud|*.ply|XYZ point cloud|*.xyz|DXF 3D points|*.dxf";

    /// <summary>
    /// Indexed by the orientation value that Orient and FacingNote accept, 0 to 2.
    /// </summary>
    public static readonly string[] OrientationNames =
    [
        "Original photo axes — front +Z",
        "Upright — front -Y",
        "Opposite upright — front +Y"
    ];

    /// <summary>
    /// Holds the chosen orientation so Rotate can be passed to Select as a method group; only 1 and
    /// 2 reach it, because Orient returns early for 0.
    /// </summary>
    private sealed class Reorienter
    {
        public int orientation;

        /// <summary>
        /// Appends rotated vertices but copies indices unchanged, so the indices stay correct only
        /// when the destination mesh has no vertices yet, as with the fresh meshes in Orient.
        /// </summary>
        internal void CopyMesh(MeshData from, MeshData to)
        {
            to.Vertices.AddRange(from.Vertices.Select(Rotate));
            to.Indices.AddRange(from.Indices);
        }

        /// <summary>
        /// A quarter turn about X, and any value other than 2 takes the upright branch. For (1, 2,
        /// 3), orientation 1 gives (1, -3, 2) and orientation 2 gives (-1, 3, 2), matching the
        /// mappings in FacingNote. Both are proper rotations, so lengths are kept and nothing is
        /// mirrored.
        /// </summary>
        internal Point3D Rotate(Point3D p) => orientation == 2
            ? new Point3D(-p.X, p.Z, p.Y)
            : new Point3D(p.X, -p.Z, p.Y);
    }

    /// <summary>
    /// Orientation happens before the ComMarker flat-photo tilt and before the note is built, so
    /// the note's bounds describe the coordinates actually written.
    /// </summary>
    public static void Write(string path, SceneData source, ProjectSettings settings)
    {
        // Lowercased so OBJ detection here and the format checks in Note ignore the case of the
        // file name.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var scene = Orient(source, settings.ExportOrientation);
        // The ComMarker flat-photo adjustment is tried only for OBJ output; Apply itself limits it
        // to the ComMarker profile.
        if (extension == ".obj") scene = ComMarkerFlatPhoto.Apply(scene, settings);
        MeshExport.Write(path, scene);
        // The note's name appends to the full file name, so face.obj gets face.obj.setup.txt
        // beside it.
        File.WriteAllText(path + ".setup.txt", Note(settings, scene, extension));
    }

    /// <summary>Extension to use for each export profile index (0/6 Photo OBJ, 1 xTool, 2/3 point, 4 STL, 5 DXF).</summary>
    public static string ExtensionFor(int profile) => profile switch
    {
        0 or 6 => ".obj",
        1 or 2 => ".ply",
        3 => ".xyz",
        4 => ".stl",
        5 => ".dxf",
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    /// <summary>Returns the recommended front-facing orientation (0 photo axes, 1 upright -Y, 2 opposite upright +Y) for each profile; profiles 5 and 6 keep the current one.</summary>
    public static int OrientationFor(int profile, int current) => profile switch
    {
        0 or 1 => 1,
        2 or 3 or 4 => 0,
        5 or 6 => current,
        _ => throw new ArgumentOutOfRangeException(nameof(profile))
    };

    /// <summary>Stated front direction for an unmodified export.</summary>
    public static string FacingNote(int orientation) => orientation switch
    {
        0 => "Y up; exported (X,Y,Z) = preview (X,Y,Z). Front +Z. Original manual OBJ axes.",
        1 => "Z up; exported (X,Y,Z) = preview (X,-Z,Y). Front -Y. No scale change or mirror.",
        2 => "Z up; exported (X,Y,Z) = preview (-X,Z,Y). Front +Y. Opposite upright direction; no mirror.",
        _ => "Choose an export facing."
    };

    /// <summary>Rotates the exported coordinates to the requested front while preserving the scene's meaningful dimensions.</summary>
    public static SceneData Orient(SceneData source, int orientation)
    {
        if (orientation is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(orientation));
        // Orientation 0 returns the input instance itself, not a copy, so later changes to the
        // result also reach the source.
        if (orientation == 0) return source;
        var reorienter = new Reorienter { orientation = orientation };
        // Texture is shared rather than rotated: its FrontIndices refer to Portrait vertex
        // positions, and CopyMesh keeps vertex order, so those indices still select the same
        // vertices.
        var result = new SceneData
        {
            TextPointCount = source.TextPointCount,
            Summary = source.Summary,
            DepthQualitySummary = source.DepthQualitySummary,
            Texture = source.Texture
        };
        // Portrait and Text are rotated separately so each mesh keeps its own index base.
        reorienter.CopyMesh(source.Portrait, result.Portrait);
        reorienter.CopyMesh(source.Text, result.Text);
        // Points are rotated too, so point-file bounds in Note use the same axes as the meshes.
        result.Points.AddRange(source.Points.Select(reorienter.Rotate));
        return result;
    }

    public static string Note(ProjectSettings s, SceneData scene, string format = ".obj")
    {
        // Lowercasing lets ".XYZ" pass the check below; GLB is accepted for a report although
        // ExtensionFor has no GLB profile.
        var extension = format.ToLowerInvariant();
        if (extension is not ".obj" and not ".stl" and not ".glb" and not ".ply" and not ".xyz" and not ".dxf")
            throw new ArgumentException("Choose OBJ, STL, GLB, PLY, XYZ or DXF for the export report.", nameof(format));
        // A textured scene written as OBJ is reported as Photo OBJ; an OBJ without a texture falls
        // to the plain mesh report.
        var photoObj = extension == ".obj" && scene.Texture != null;
        var points = extension is ".ply" or ".xyz" or ".dxf";
        var note = new StringBuilder();
        note.AppendLine($"Keepsakes3d {AppVersion.Current} — file handoff");
        // Other formats use the extension without its dot, uppercased, so ".dxf" gives "DXF".
        note.AppendLine("Format: " + (photoObj
            ? "Photo OBJ with MTL and PNG"
            : extension[1..].ToUpperInvariant()));
        note.AppendLine("Units: millimeters. Coordinates are relative to the crystal origin.");
        note.AppendLine(FacingNote(s.ExportOrientation));
        // Orientations 1 and 2 put the old Z axis on Y and the old Y axis on Z, so height and
        // depth swap. With width 50, height 80 and depth 40, orientation 0 reports 50 x 80 x 40
        // and orientation 1 reports 50 x 40 x 80.
        var heightMm = s.ExportOrientation == 0 ? s.CrystalHeight : s.CrystalDepth;
        var depthMm = s.ExportOrientation == 0 ? s.CrystalDepth : s.CrystalHeight;
        note.AppendLine(FormattableString.Invariant($"Crystal X x Y x Z: {s.CrystalWidth:0.###} x {heightMm:0.###} x {depthMm:0.###} mm."));
        if (points)
        {
            note.AppendLine(FormattableString.Invariant($"Exported point count: {scene.Points.Count}. Lettering points: {scene.TextPointCount}."));
            note.AppendLine(Bounds(scene.Points));
            note.AppendLine(FormattableString.Invariant($"Portrait point spacing setting: {PortraitPoints.Spacing(s):0.###} mm. This is a sampling setting, not a measured minimum distance across lettering or multiple layers."));
            // A flat photo reports one layer whatever PortraitLayers holds.
            note.AppendLine($"Portrait layers: {(s.FlatPhoto ? 1 : s.PortraitLayers)}.");
            note.AppendLine("The file contains XYZ point positions only. Photo tones are represented by point distribution; no photo texture, per-point grayscale values or triangle mesh is included. Receiving software may resample these points.");
            if (extension == ".dxf")
                note.AppendLine("DXF contains 3D POINT entities, with millimeter units in the header. Confirm that the importer preserves POINT entities and their Z coordinates; ordinary 2D DXF support is not sufficient. This is not a traced outline or a laser job.");
        }
        else
        {
            List<Point3D> exported;
            int triangles;
            if (photoObj)
            {
                var texture = scene.Texture!;
                // Only vertices referenced by the front triangles are counted, each once, followed
                // by all lettering vertices. For example, front vertices 0 to 3 plus 3 lettering
                // vertices give 7, and (6+3)/3 gives 3 triangles.
                exported = texture.FrontIndices.Distinct().Order()
                    .Select(i => scene.Portrait.Vertices[i])
                    .Concat(scene.Text.Vertices)
                    .ToList();
                triangles = (texture.FrontIndices.Length + scene.Text.Indices.Count) / 3;
                note.AppendLine(FormattableString.Invariant($"Photo texture area: {texture.Image.PixelWidth} x {texture.Image.PixelHeight} pixels. Exported PNG atlas: {texture.Image.PixelWidth + 16} x {texture.Image.PixelHeight} pixels (includes the lettering strip and edge padding)."));
                note.AppendLine("The visible portrait surface carries the tuned grayscale photo. Enabled lettering is included; portrait backing and side walls are omitted.");
            }
            else
            {
                var combined = scene.Combined;
                // STL counts only referenced vertices, so stray unreferenced vertices are left out.
                // Other formats count every combined vertex.
                exported = extension == ".stl"
                    ? combined.Indices.Distinct().Select(i => combined.Vertices[i]).ToList()
                    : combined.Vertices;
                // Counts every triangle of the combined mesh, including the ones the Photo OBJ
                // branch leaves out.
                triangles = combined.Indices.Count / 3;
                note.AppendLine(extension == ".obj"
                    ? "Plain OBJ geometry: no photo texture is available, so no MTL or PNG accompanies this export."
                    : "Shape-only mesh: no grayscale photo texture, MTL or photo PNG is included.");
            }
            // STL is labelled as referenced vertices because its count comes from distinct
            // indices.
            note.AppendLine(FormattableString.Invariant($"Exported mesh: {exported.Count} {(extension == ".stl" ? "referenced scene vertices" : "vertices")}, {triangles} triangles."));
            note.AppendLine(Bounds(exported));
            note.AppendLine("No Keepsakes3d point cloud is embedded. Keepsakes3d point spacing, dithering and portrait layer controls do not set the receiving software's point generation.");
        }
        // The compatibility wording needs Photo OBJ, profile 0 and a front depth span equal to
        // ComMarkerFlatPhoto.DepthSpanMm; a flat photo failing any of them gets the zero-relief
        // wording.
        if (s.FlatPhoto) note.AppendLine(photoObj && s.MachineProfile == MachineProfile.ComMarkerB4 && HasFlatCompatibilitySpan(scene, s)
            ? "Flat photo — ComMarker compatibility: a flat plane with a shallow tilt giving 0.30 mm depth extent. Front-view size and texture are unchanged; no back surface, extra photo layers or facial relief. Preview conversion worked in the user test; physical engraving quality is not verified."
            : "Flat photo: one zero-relief plane, no added 3D text. Zero thickness is intentional; receiving software still needs verification. Do not infer file placement from the preview camera.");
        note.AppendLine(FormattableString.Invariant($"Final output tones: white limit {s.EngravingPeakTone:0.##}, midtones {s.EngravingGamma:0.##}. These are image/density controls, not measured crystal brightness."));
        if (scene.DepthQualitySummary.Length > 0) note.AppendLine(scene.DepthQualitySummary);
        note.AppendLine($"Mesh depth-detail limit: {(s.PreserveDepthDetail ? DepthQuality.MaxEdge : 512)} pixels on the longest edge; limited by the available depth grid.");
        note.AppendLine("No power, speed, focus or laser pulse commands are included.");
        note.AppendLine(MachineNote(s.MachineProfile, extension, photoObj));
        return note.ToString();
    }

    private static bool HasFlatCompatibilitySpan(SceneData scene, ProjectSettings s)
    {
        // A missing texture or empty FrontIndices returns false, which also keeps Max and Min
        // below from running on an empty array, where they would throw.
        if (scene.Texture is not { FrontIndices.Length: > 0 }) return false;
        // Depth lies on Z for orientation 0 and on Y after Orient turns the scene; the span is max
        // minus min, so the sign flip of orientation 1 makes no difference.
        var values = scene.Texture.FrontIndices.Distinct().Select(i => s.ExportOrientation == 0
            ? scene.Portrait.Vertices[i].Z
            : scene.Portrait.Vertices[i].Y).ToArray();
        // Compared within 1e-5 mm rather than exactly, because the span comes from floating-point
        // coordinates.
        return Math.Abs(values.Max() - values.Min() - ComMarkerFlatPhoto.DepthSpanMm) < 1e-5;
    }

    private static string Bounds(IReadOnlyList<Point3D> vertices)
    {
        // Returned early because LINQ Min and Max throw on an empty sequence.
        if (vertices.Count == 0) return "Exported bounds: empty (no geometry or points).";
        var minX = vertices.Min(p => p.X); var maxX = vertices.Max(p => p.X);
        var minY = vertices.Min(p => p.Y); var maxY = vertices.Max(p => p.Y);
        var minZ = vertices.Min(p => p.Z); var maxZ = vertices.Max(p => p.Z);
        // Returns two lines joined by "\n"; each size is max minus min, so X from 0 to 5 gives 5.
        return FormattableString.Invariant($"Exported bounds X: {minX:0.######} to {maxX:0.######}; Y: {minY:0.######} to {maxY:0.######}; Z: {minZ:0.######} to {maxZ:0.######} mm.\nExported size X x Y x Z: {maxX - minX:0.######} x {maxY - minY:0.######} x {maxZ - minZ:0.######} mm.");
    }

    private static string MachineNote(int profile, string extension, bool photoObj)
    {
        // Checks run in order and the first match wins. Profile 0 Photo OBJ, profile 0 point
        // formats, profile 1 PLY and the three profile 6 cases all come before the generic text,
        // which covers everything else, such as profile 1 with an OBJ.
        if (profile == MachineProfile.ComMarkerB4 && photoObj) return "ComMarker Omni X / XE: keep the OBJ, MTL and PNG together. Import the OBJ with Texture Image enabled, confirm the photograph loads, verify dimensions and file facing, and inspect ComMarker's generated-point preview. ComMarker creates its own points from this mesh and texture; Keepsakes3d's point preview is not a prediction of those points. This export still needs verification in your receiving software and on hardware.\nReference: https://blog.commarker.com/archives/55550";
        if (profile == MachineProfile.ComMarkerB4 && extension is ".ply" or ".xyz" or ".dxf") return "ComMarker: support for this point-file format must be confirmed in your software version. This is not the Photo OBJ workflow. Verify the imported point count, dimensions and orientation before processing; hardware compatibility is not established.";
        if (profile == 1 && extension == ".ply") return "xTool F2 Ultra UV: use Inner Engraving in xTool Studio, import this PLY and inspect the point cloud. Verify original dimensions and orientation before processing. Material setup and laser parameters are configured in xTool Studio. File-type support is documented; this specific export has not been hardware-tested.\nReference: https://support.xtool.com/article/2716";
        if (profile == SculpfunV5Profile && photoObj) return "Sculpfun V5 / SGD Laser: test this Photo OBJ in SGD Laser's crystal inner-engraving workspace. Keep OBJ, MTL and PNG together and confirm the photo texture loads. Check the reported dimensions, upright direction and which side faces the viewer; this profile retains your selected facing. SGD Laser generates its own points from the model and texture. Its point spacing is separate from Keepsakes3d's point-cloud spacing. This exact export and facing have not been verified in SGD Laser or on a V5. Use the manufacturer's crystal workflow and lens guidance; no laser settings are supplied.\nReferences: https://wiki.sculpfun.com/?p=558 and https://wiki.sculpfun.com/?p=1043";
        if (profile == SculpfunV5Profile && extension == ".stl") return "Sculpfun documents STL import in SGD Laser's crystal workflow. This STL carries shape only, without the grayscale photo. Check scale and facing in SGD Laser; this export is not hardware-tested.\nReference: https://wiki.sculpfun.com/?p=558";
        // Profile 6 with output that is neither Photo OBJ nor STL ends here, including an
        // untextured OBJ.
        if (profile == SculpfunV5Profile) return "Sculpfun V5: support for this format as a 3D point cloud in SGD Laser's crystal workspace is not confirmed. General DXF or image import support does not establish subsurface point-cloud support. Use the documented OBJ/STL workflow for import evaluation; this export does not contain laser commands.";
        return "The receiving application must support this file format and the intended subsurface engraving workflow. Verify file dimensions, orientation and generated points before processing. Selecting a machine profile does not add missing texture or convert the file into a machine job; compatibility with your setup still needs verification.";
    }
}

public static class MachineProfile { public const int ComMarkerB4 = 0; }
public static class ExportOrientation { public const int OriginalComMarker = 0; }
