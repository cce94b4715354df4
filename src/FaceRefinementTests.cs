/*
 * Runs regression checks on the face tone refinement controls and reports each result as a pass
 * flag and message through the check callback. A single ProjectSettings instance is changed step
 * by step, so each check depends on the values set before it. The checks cover the tone curve, the
 * selection weight, the tone brush with undo and redo, validation, scene generation, the saved
 * project and defaults for older JSON.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

namespace TalmeLor;

internal static class FaceRefinementTests
{
    public static void Run(Action<bool, string> check, string output)
    {
        var settings=new ProjectSettings{FaceToneEnabled=true,FaceX=.5,FaceY=.5,FaceWidth=.4,FaceHeight=.6,FaceContrast=2,FaceSoftContrast=true};
        double previous=-1;bool ordered=true;
        // Samples 4097 evenly spaced inputs from 0 to 1 at the oval centre. The flag stays true
        // only if each tone is strictly above the previous one and inside 0 to 1. Starting
        // previous at -1 lets the first sample pass.
        for(int i=0;i<=4096;i++){double tone=PortraitEnhancements.FaceTone(i/4096d,.5,.5,settings);ordered&=tone>previous&&tone>=0&&tone<=1;previous=tone;}
        check(ordered,"Detail-preserving contrast keeps every sampled input tone distinct and ordered");
        var hardClip=PortraitEnhancements.Clone(settings);hardClip.FaceSoftContrast=false;
        // With soft contrast off, inputs 0.8 and 0.95 must produce the same output. With it on,
        // they must stay apart.
        check(PortraitEnhancements.FaceTone(.8,.5,.5,hardClip)==PortraitEnhancements.FaceTone(.95,.5,.5,hardClip) && PortraitEnhancements.FaceTone(.8,.5,.5,settings)<PortraitEnhancements.FaceTone(.95,.5,.5,settings),"New contrast preserves bright differences previously clipped to white");
        // Contrast is reset to 1 so the next loop measures the whiteness effect alone.
        settings.FaceContrast=1;settings.FaceWhiteness=1;
        previous=-1;ordered=true;
        for(int i=0;i<=4096;i++){double tone=PortraitEnhancements.FaceTone(i/4096d,.5,.5,settings);ordered&=tone>previous;previous=tone;}
        // After the loop, previous holds the tone for input 1, so this checks that the peak tone
        // is below 0.65.
        check(ordered&&previous<.65,"Maximum skin-whiteness reduction remains monotonic and lowers peak tone");
        check(Math.Abs(PortraitEnhancements.FaceTone(.3,.5,.5,settings)-.3)<.000000000001,"Skin-whiteness control preserves dark facial tones");
        // The point 0.01, 0.01 lies well outside an oval centred at 0.5, so the tone must come
        // back exactly unchanged.
        check(PortraitEnhancements.FaceTone(.95,.01,.01,settings)==.95,"Skin-whiteness reduction leaves outside hair tones unchanged");
        settings.FaceWhiteness=0;settings.FaceFeather=.2;
        double soft=PortraitEnhancements.FaceWeight(.65,.5,settings);
        settings.FaceFeather=.8;check(PortraitEnhancements.FaceWeight(.65,.5,settings)<soft&&PortraitEnhancements.FaceWeight(.5,.5,settings)==1,"Adjustable feather softens selection edge while retaining center strength");
        check(PortraitEnhancements.FaceWeight(.7,.5,settings)<.000000000001,"Feather remains zero at oval boundary");
        settings.FaceFeather=.3;settings.FaceWidth=.2;settings.FaceAspect=2;
        // Before rotation, a point 0.1 right of centre must get a weight near zero. After the 90
        // degree turn, the same point must get a weight above 0.5.
        double vertical=PortraitEnhancements.FaceWeight(.6,.5,settings);
        settings.FaceRotation=90;
        check(vertical<.0000000001 && PortraitEnhancements.FaceWeight(.6,.5,settings)>.5,"Rotated selection respects non-square photo aspect");
        var white=Enumerable.Repeat((byte)255,64*64).ToArray();
        var hard=new ToneBrushSession(null);var feathered=new ToneBrushSession(null);
        hard.Begin();feathered.Begin();
        // Both dabs use the same position, size, strength and white guide. They differ only in the
        // last argument, 0 for one and 0.8 for the other.
        hard.Dab(.5,.5,.2,.2,-.1,white,64,64,false,0);feathered.Dab(.5,.5,.2,.2,-.1,white,64,64,false,.8);
        hard.End();feathered.End();
        check(Math.Abs(feathered.Map.Sum(v=>(double)v))>Math.Abs(hard.Map.Sum(v=>(double)v)),"Brush hardness changes coverage within identical brush radius");
        // The map is cloned so the snapshot keeps the painted values after Undo changes the map.
        var beforeUndo=(float[])feathered.Map.Clone();
        feathered.Undo();
        check(feathered.Map.All(v=>v==0),"Hard brush Undo restores original tones");
        feathered.Redo();
        check(feathered.Map.SequenceEqual(beforeUndo),"Hard brush Redo restores exact painted result");
        // Begin opens a stroke so the NaN hardness is tested inside it. The End call after the
        // check closes that stroke even though Dab threw.
        bool badHardness=false;try{feathered.Begin();feathered.Dab(.5,.5,.2,.2,-.1,white,64,64,false,double.NaN);}catch(ArgumentException){badHardness=true;}
        check(badHardness,"Invalid brush hardness rejected");feathered.End();
        // Each settings object has one field out of range, and Validate must throw
        // InvalidDataException for each.
        foreach(var invalid in new[]{new ProjectSettings{FaceRotation=181},new ProjectSettings{FaceFeather=0},new ProjectSettings{FaceWhiteness=double.NaN},new ProjectSettings{FaceAspect=0}})
        {
            bool rejected=false;try{PortraitEnhancements.Validate(invalid);}catch(InvalidDataException){rejected=true;}
            check(rejected,"Invalid face refinement setting rejected");
        }
        var bgra=new byte[64*64*4];
        // Builds a horizontal grey ramp: every colour channel is x*4, from 0 to 252, with opaque
        // alpha.
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){int o=(y*64+x)*4;bgra[o]=bgra[o+1]=bgra[o+2]=(byte)(x*4);bgra[o+3]=255;}
        var depth=FlatPhoto.FromPhoto(bgra,white,64,64);
        settings.FlatPhoto=true;settings.FaceAspect=1;settings.FaceRotation=25;settings.FaceWhiteness=.4;settings.FaceFeather=.6;
        settings.PointSpacing=.3;
        var scene=SceneBuilder.Build(depth,settings);
        // The baseline uses the same settings with face tone turned off.
        var plain=PortraitEnhancements.Clone(settings);plain.FaceToneEnabled=false;
        var plainScene=SceneBuilder.Build(depth,plain);
        var tonal=new byte[64*64];var noTone=new byte[64*64];
        // A stride of 64 for a 64-pixel row means one byte per pixel.
        scene.Texture.Image.CopyPixels(tonal,64,0);plainScene.Texture.Image.CopyPixels(noTone,64,0);
        // Pixel 0 is the top-left corner, outside the rotated oval, so it must match the baseline.
        check(!tonal.SequenceEqual(noTone)&&tonal[0]==noTone[0],"New face controls reach export texture while preserving outside selection");
        check(!scene.Points.SequenceEqual(plainScene.Points)&&scene.Portrait.Vertices.SequenceEqual(plainScene.Portrait.Vertices),"New face controls affect generated tones without changing geometry");
        var projectPath=Path.Combine(output,"face-refinement-roundtrip.k3dproj");
        ProjectFile.Save(projectPath,new ProjectData(bgra,white,64,64,settings,depth));
        var loaded=ProjectFile.Load(projectPath);
        // Exact double comparisons require the saved values to come back unchanged.
        check(loaded.Settings.FaceWhiteness==.4&&loaded.Settings.FaceRotation==25&&loaded.Settings.FaceFeather==.6&&loaded.Settings.FaceSoftContrast,"Refinement controls survive project save/reopen");
        check(SceneBuilder.Build(loaded.Depth,loaded.Settings).Points.SequenceEqual(scene.Points),"Reopened refined photo generates identical points");
        // The project file is opened as a zip archive, and its settings.json entry is read for the
        // Version number.
        using(var archive=ZipFile.OpenRead(projectPath))
        using(var metadata=archive.GetEntry("settings.json")!.Open()) using(var document=JsonDocument.Parse(metadata))
            check(document.RootElement.GetProperty("Version").GetInt32()==8,"Refinement project uses format 8 to prevent silent loss in older builds");
        // JSON with only the older fields stands for an older project. The missing refinement
        // fields must take defaults that keep the earlier processing.
        var legacy=JsonSerializer.Deserialize<ProjectSettings>("{\"FaceToneEnabled\":true,\"FaceContrast\":1.4}");
        check(!legacy!.FaceSoftContrast&&legacy.FaceWhiteness==0&&legacy.FaceRotation==0&&legacy.FaceFeather==.3,"Legacy project defaults preserve prior face processing");
    }
}
