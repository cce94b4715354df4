/*
 * Exercises the tone brush session, its effect on built scenes and saved projects, and the
 * grayscale calibration chart, reporting each outcome through the check callback with a
 * description. The tone assertions share one session whose map and undo history carry from step to
 * step, so each check depends on the undo, redo, reset and strokes before it. Project and
 * calibration files are written into the given output folder and then read back.
 */
using System.IO.Compression;using System.Text.Json;using System.Windows.Media.Media3D;
namespace TalmeLor;
internal static class CalibrationBrushTests
{
    public static void Run(Action<bool,string>check,string output)
    {
        // Fully opaque 64×64 mask, so every pixel counts as subject for the brush.
        var mask=Enumerable.Repeat((byte)255,64*64).ToArray();
        // The map after one dab is kept so that repeating the same dab within the same stroke can
        // be shown to change nothing.
        var s=new ToneBrushSession(null);s.Begin();s.Dab(.5,.5,.1,.1,.1,mask,64,64,false,0);var first=(float[])s.Map.Clone();
        s.Dab(.5,.5,.1,.1,.1,mask,64,64,false,0);s.End();
        check(first.SequenceEqual(s.Map),"Holding tone brush stationary does not accumulate strength");
        // The first call samples inside the dab; the second samples away from it and must return
        // its input tone of .5 unchanged.
        check(ToneBrushes.Apply(.5,.5,.5,s.Map)>.5&&ToneBrushes.Apply(.5,.1,.1,s.Map)==.5,"Dodge lightens painted feature and preserves outside tones");
        check(s.CanUndo&&!s.CanRedo,"Tone stroke commits one undo step");
        s.Undo();check(s.Map.All(v=>v==0),"Tone brush Undo restores exact prior map");
        s.Redo();check(first.SequenceEqual(s.Map),"Tone brush Redo restores exact stroke");
        s.Reset();check(s.Map.All(v=>v==0),"Clear brushes removes all corrections");
        // Reset is recorded as its own history step, so a single Undo brings the stroke back.
        s.Undo();check(first.SequenceEqual(s.Map),"Clear brushes can be undone");
        // The second Undo returns to the empty map; a new stroke with negative strength should
        // then clear the redo list.
        s.Undo();s.Begin();s.Dab(.5,.5,.1,.1,-.1,mask,64,64,false,0);s.End();
        check(ToneBrushes.Apply(.5,.5,.5,s.Map)<.5&&!s.CanRedo,"Burn darkens painted feature and discards old redo branch");
        // The erase flag paints over the burn, so the sampled tone should rise back above the
        // burned value.
        var toned=ToneBrushes.Apply(.5,.5,.5,s.Map);s.Begin();s.Dab(.5,.5,.1,.1,.1,mask,64,64,true,0);s.End();
        check(ToneBrushes.Apply(.5,.5,.5,s.Map)>toned,"Erase brush removes local corrections toward original");
        // An all-zero mask makes every pixel background, so the stroke leaves the map at zero and
        // must add no undo step.
        var masked=new ToneBrushSession(null);masked.Begin();masked.Dab(.5,.5,.2,.2,.2,new byte[64*64],64,64,false,0);masked.End();
        check(masked.Map.All(v=>v==0)&&!masked.CanUndo,"Tone brush respects masked background and skips empty history");
        for(int i=0;i<10;i++){s.Begin();s.Dab(.5,.5,.2,.2,.25,mask,64,64,false,0);s.End();}check(s.Map.All(v=>v is>=-.5f and<=.5f),"Repeated tone strokes remain bounded");
        bool rejected=false;try{ToneBrushes.Validate(new[]{float.NaN});}catch(InvalidDataException){rejected=true;}check(rejected,"Malformed tone brush maps rejected");
        // The same depth result is built twice, once without a tone map and once with the single
        // dodge map.
        var settings=new ProjectSettings{Layout=LayoutMode.Portrait,Sharpness=0,PointSpacing=.2};var depth=new DepthMeshResult{Width=64,Height=64,Mask=mask,Depth=Enumerable.Repeat(.5f,64*64).ToArray(),Luma=Enumerable.Repeat(.5f,64*64).ToArray(),PreviewBgra=new byte[64*64*4]};var normal=SceneBuilder.Build(depth,settings);settings.ToneBrush=first;var brightened=SceneBuilder.Build(depth,settings);
        // Both textures are copied as 64 bytes per row; byte 0 is a corner pixel outside the dab
        // and must match.
        var a=new byte[64*64];var b=new byte[64*64];normal.Texture.Image.CopyPixels(a,64,0);brightened.Texture.Image.CopyPixels(b,64,0);
        check(!a.SequenceEqual(b)&&a[0]==b[0]&&!normal.Points.SequenceEqual(brightened.Points),"Tone brushes reach exported photo and generated points without changing outside tones");
        check(normal.Portrait.Vertices.SequenceEqual(brightened.Portrait.Vertices),"Tone brush does not silently alter depth geometry");
        // Mid-gray BGRA photo with every fourth byte set to 255 for opaque alpha.
        var originalPhoto=Enumerable.Repeat((byte)127,64*64*4).ToArray();for(int i=0;i<64*64;i++)originalPhoto[i*4+3]=255;
        string file=Path.Combine(output,"tone-brush-roundtrip.k3dproj");ProjectFile.Save(file,new ProjectData(originalPhoto,mask,64,64,settings,depth));var loaded=ProjectFile.Load(file);
        check(loaded.Settings.ToneBrush.SequenceEqual(first)&&SceneBuilder.Build(loaded.Depth,loaded.Settings).Points.SequenceEqual(brightened.Points),"Tone brush map and generated cloud survive project save/reopen");
        // Reads settings.json straight from the project ZIP to confirm the saved format number.
        using(var z=ZipFile.OpenRead(file))using(var j=z.GetEntry("settings.json")!.Open()){using var doc=JsonDocument.Parse(j);check(doc.RootElement.GetProperty("Version").GetInt32()==6,"Brush projects use format 6 to prevent old-version loss");}

        // Each patch is a quad of 4 vertices and 2 triangles (6 indices), so 11 patches give 44
        // and 66.
        var g=GrayscaleCalibration.Build();check(g.Portrait.Vertices.Count==44&&g.Portrait.Indices.Count==66,"Grayscale test contains 11 separate front-only patches");
        var tones=new byte[600*200];g.Texture.Image.CopyPixels(tones,600,0);
        // Levels sit in a grid of 100-pixel cells, 6 per row; level i is sampled at its cell
        // centre, e.g. i=7 is row 1, column 1, pixel (150,150).
        check(GrayscaleCalibration.Levels.Select((v,i)=>tones[(i/6*100+50)*600+i%6*100+50]==v).All(v=>v),"Calibration texture contains exact reference gray values");
        check(Math.Abs(g.Portrait.Vertices.Max(p=>p.X)-g.Portrait.Vertices.Min(p=>p.X)-29)<1e-9
            &&Math.Abs(g.Portrait.Vertices.Max(p=>p.Y)-g.Portrait.Vertices.Min(p=>p.Y)-9)<1e-9,"Calibration chart has documented physical dimensions");
        string zip=Path.Combine(output,"TalmeLor-Grayscale-Test.zip");GrayscaleCalibration.Write(zip);
        using(var z=ZipFile.OpenRead(zip)){
            using var objReader=new StreamReader(z.GetEntry("Grayscale-test.obj")!.Open());
            // The MTL name comes from the OBJ's mtllib line and the PNG name from the MTL's map_Kd
            // line (both prefixes are 7 characters), so the check proves the references match the
            // ZIP entries.
            string mtlName=objReader.ReadToEnd().Split('\n').First(l=>l.StartsWith("mtllib ")).Substring(7).Trim();
            using var mtlReader=new StreamReader(z.GetEntry(mtlName)!.Open());
            string png=mtlReader.ReadToEnd().Split('\n').First(l=>l.StartsWith("map_Kd ")).Substring(7).Trim();
            check(z.GetEntry(png)!=null&&z.GetEntry("Results.csv")!=null&&z.GetEntry("Reference.png")!=null,"Calibration ZIP contains matching texture assets, reference and results sheet");
        }
        PortraitStudio.SavePng(Path.Combine(output,"calibration-reference.png"),GrayscaleCalibration.Reference());
    }
}
