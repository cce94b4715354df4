/*
 * Packages a scene as a zipped OBJ bundle for ComMarker Studio, first passing it through
 * ComMarkerFlatPhoto. That step leaves the scene alone unless the ComMarker B4 flat-photo setting
 * applies and the textured face lies in one plane, in which case it tilts the portrait by a fixed
 * depth. Write builds the OBJ and a readme in a unique temp folder, zips it to a temp file beside
 * the target and moves it over the target path; the finally block removes the leftovers either
 * way.
 */
using System.IO.Compression;using System.Windows.Media.Media3D;
namespace TalmeLor;
public static class ComMarkerBundle
{
    public static void Write(string path,SceneData scene,ProjectSettings settings)
    {
        scene=ComMarkerFlatPhoto.Apply(scene,settings);
        var dir=Path.Combine(Path.GetTempPath(),"TalmeLor-export-"+Guid.NewGuid().ToString("N"));
        // The ZIP is built under a temporary name and only moved to path once complete, so an
        // unfinished archive is never left under the final name.
        var temp=Path.GetFullPath(path)+"."+Guid.NewGuid().ToString("N")+".tmp";Directory.CreateDirectory(dir);
        try{
            MeshExport.Write(Path.Combine(dir,"TalmeLor.obj"),scene);
            File.WriteAllText(Path.Combine(dir,"READ-ME.txt"),"COMMARKER PHOTO OBJ BUNDLE\n\nExtract this entire ZIP into one folder, then import TalmeLor.obj in ComMarker Studio. Leave the MTL and PNG beside it. Verify Texture Image is checked and the face appears textured.\n\nFace-tone adjustments are included in the PNG. Portrait layers, point spacing and layer tone in Keepsakes3d do not transfer through Photo OBJ: ComMarker creates its own points. This bundle is not a machine job and contains no laser commands.\n\n"+ExportProfiles.Note(settings,scene,".obj"));
            ZipFile.CreateFromDirectory(dir,temp,CompressionLevel.Optimal,false);File.Move(temp,path,true);
        }finally{if(File.Exists(temp))File.Delete(temp);Directory.Delete(dir,true);}
    }
}
public static class ComMarkerFlatPhoto
{
    /// <summary>
    /// Total depth in millimetres spread across the photo from one end of its height to the other.
    /// </summary>
    public const double DepthSpanMm=.3;
    public static SceneData Apply(SceneData source,ProjectSettings settings)
    {
        if(!settings.FlatPhoto||settings.MachineProfile!=MachineProfile.ComMarkerB4||source.Texture==null)return source;
        // In the original ComMarker orientation depth is along Z and height along Y; otherwise
        // depth is Y and height is Z.
        bool original=settings.ExportOrientation==ExportOrientation.OriginalComMarker;
        var photo=source.Texture.FrontIndices.Distinct().Select(i=>source.Portrait.Vertices[i]).ToArray();
        if(photo.Length==0)throw new InvalidOperationException("No flat photo surface to export.");
        // If the front photo vertices already differ in depth by more than 1e-6, the scene is
        // returned unchanged.
        if(photo.Max(p=>original?p.Z:p.Y)-photo.Min(p=>original?p.Z:p.Y)>.000001)return source;
        double min=photo.Min(p=>original?p.Y:p.Z),max=photo.Max(p=>original?p.Y:p.Z);
        if(max-min<.000001)throw new InvalidOperationException("The flat photo has no usable height.");
        // Example: height from -10 to 10 gives centre 0 and span 20; a vertex at 10 gets tilt
        // .3*10/20=.15 and one at -10 gets -.15, .3 in total, with the sign flipped in the
        // original orientation.
        double center=(min+max)/2,sign=original?-1:1;
        var output=new SceneData{Texture=source.Texture,Summary=source.Summary,DepthQualitySummary=source.DepthQualitySummary,TextPointCount=source.TextPointCount};
        // Points, text and indices are copied as they are; only portrait vertices are replaced
        // below, and every portrait vertex is tilted, not just the photo ones.
        output.Points.AddRange(source.Points);output.Text.Add(source.Text);output.Portrait.Indices.AddRange(source.Portrait.Indices);
        foreach(var p in source.Portrait.Vertices)
        {
            double tilt=sign*DepthSpanMm*((original?p.Y:p.Z)-center)/(max-min);
            output.Portrait.Vertices.Add(original?new Point3D(p.X,p.Y,p.Z+tilt):new Point3D(p.X,p.Y+tilt,p.Z));
        }
        // Allowed depth is half the crystal depth less a 3 mm margin, checked with a .001
        // tolerance.
        double limit=settings.CrystalDepth/2-3;
        if(output.Portrait.Vertices.Any(p=>Math.Abs(original?p.Z:p.Y)>limit+.001))throw new InvalidOperationException("The flat-photo compatibility tilt exceeds the depth safe margin. Move the photo toward the crystal center.");
        return output;
    }
}
