/*
 * Checks photo upscaling through a supplied check callback, each call pairing a pass condition
 * with a description. It covers output size, colour preservation, undo and redo through
 * PhotoHistory, and edge behaviour at transparent pixels. It also checks that Size rejects
 * requests, and that a large upscaled project round-trips through ProjectFile in the given output
 * folder. `source` and `mask` are overwritten in place for the edge case after the constant-colour
 * frame has been tested.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Linq;

namespace TalmeLor;

internal static class PhotoUpscalingTests
{
    public static void Run(Action<bool,string> check,string output)
    {
        var source=new byte[4*4*4];var mask=Enumerable.Repeat((byte)255,16).ToArray();
        // Every pixel is B=30, G=90, R=150 and opaque, so any correct resampling must reproduce
        // these bytes exactly.
        for(int i=0;i<16;i++){source[i*4]=30;source[i*4+1]=90;source[i*4+2]=150;source[i*4+3]=255;}
        var input=new PhotoFrame(source,mask,4,4);
        var twice=PhotoUpscaling.Upscale(input,2);
        var four=PhotoUpscaling.Upscale(input,4);
        check(twice.Width==8&&twice.Height==8&&four.Width==16&&four.Height==16,"Upscale produces exact 2x and 4x dimensions");
        check(Enumerable.Range(0,64).All(i=>twice.Pixels[i*4]==30&&twice.Pixels[i*4+1]==90&&twice.Pixels[i*4+2]==150&&twice.Pixels[i*4+3]==255&&twice.Mask[i]==255),"Upscaling constant colors preserves color and opaque cutout");
        // Pixels != source compares references, so it checks that the result is a separate array.
        check(input.Pixels.SequenceEqual(source)&&input.Width==4&&twice.Pixels!=source,"Upscaling produces an independent frame");
        var history=new PhotoHistory(input);history.Commit(twice);history.Undo();check(history.Current==input,"Upscale Undo restores original pixels and dimensions");
        history.Redo();check(history.Current==twice,"Upscale Redo restores enlarged frame");
        // The left half is opaque red (R=200, B=0). The right half is fully transparent but holds
        // blue 255, which must not appear in any visible output pixel.
        for(int y=0;y<4;y++)for(int x=0;x<4;x++){int i=y*4+x;source[i*4]=(byte)(x<2?0:255);source[i*4+1]=0;source[i*4+2]=(byte)(x<2?200:0);source[i*4+3]=(byte)(x<2?255:0);mask[i]=source[i*4+3];}
        var edge=PhotoUpscaling.Upscale(new(source,mask,4,4),4);
        check(Enumerable.Range(0,edge.Mask.Length).Where(i=>edge.Pixels[i*4+3]>0).All(i=>edge.Pixels[i*4]==0&&edge.Pixels[i*4+2]==200),"Premultiplied interpolation prevents invisible background color bleeding into transparent edges");
        check(edge.Mask.All(v=>v<=255)&&Enumerable.Range(0,edge.Mask.Length).All(i=>edge.Mask[i]<=edge.Pixels[i*4+3]),"Resized cutout stays within source transparency");
        // 1600 × 4 = 6400 exceeds the 4096 limit per side.
        bool rejected=false;try{PhotoUpscaling.Size(1600,1600,4);}catch(ArgumentException){rejected=true;}
        check(rejected,"Oversized upscaling is rejected before allocation");
        rejected=false;try{PhotoUpscaling.Size(4,4,3);}catch(ArgumentException){rejected=true;}
        check(rejected,"Unsupported upscale factors are rejected");
        check(PhotoUpscaling.Size(1024,1024,4) is (4096,4096),"4096-pixel boundary is supported");
        // A 1050×2 frame doubles to 2100×4, giving a wide result for the save and reopen check.
        var large=PhotoUpscaling.Upscale(new(new byte[1050*2*4],new byte[1050*2],1050,2),2);
        var settings=new ProjectSettings{FaceToneEnabled=true,FaceX=.55,FaceWidth=.35};
        string path=Path.Combine(output,"upscaled-roundtrip.k3dproj");ProjectFile.Save(path,new(large.Pixels,large.Mask,large.Width,large.Height,settings));
        var reopened=ProjectFile.Load(path);
        check(reopened.Width==2100&&reopened.Height==4&&reopened.Pixels.SequenceEqual(large.Pixels)&&reopened.Mask.SequenceEqual(large.Mask),"Upscaled pixels and cutout survive project save/reopen above the old size limit");
        check(reopened.Settings.FaceX==.55&&reopened.Settings.FaceWidth==.35,"Normalized face selection survives upscaled project save/open");
        // The project file is opened as a zip archive, and its settings.json entry must report
        // Version 5.
        using(var archive=ZipFile.OpenRead(path))using(var stream=archive.GetEntry("settings.json")!.Open())using(var document=JsonDocument.Parse(stream))
        check(document.RootElement.GetProperty("Version").GetInt32()==5,"Large photos use format 5 so older apps cannot silently resize them");
    }
}
