/*
 * Checks portrait studio features on a synthetic 160×160 model whose depth ramps from 0 to 1 along
 * each row and whose tone falls into four 40-column bands. It covers neutral and shaped depth
 * curves and point patterns for reproducibility, density, cutoff and cutout. It also covers Auto
 * Tune with masks and uniform black, rejection of invalid numbers, project round trips with
 * older-file defaults, a 16-bit depth PNG and a scene's processed depth. Results go to check, and
 * output receives the project and PNG files.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace TalmeLor;

public static class PortraitStudioTests
{
    public static void Run(Action<bool,string> check, string output)
    {
        var mask = Enumerable.Repeat<byte>(255,160*160).ToArray();
        // Depth is the column index over 159, so column 0 is 0 and column 159 is exactly 1.
        var depth = Enumerable.Range(0,160*160).Select(i=>i%160/159f).ToArray();
        // Integer division by 40 gives bands 0–3, so the tones are 0.125, 0.375, 0.625 and 0.875.
        var luma = Enumerable.Range(0,160*160).Select(i=>i%160/40*.25f+.125f).ToArray();
        var model = new DepthMeshResult{Width=160,Height=160,Depth=depth,Mask=mask,Luma=luma,PreviewBgra=new byte[160*160*4]};
        var original=(float[])depth.Clone();
        var neutral=FineTuning.Depth(model,new ProjectSettings());
        check(neutral.Depth.SequenceEqual(depth),"Old projects retain neutral depth shaping");
        double[] curves={-1,-.5,0,.5,1};
        foreach(double curve in curves){
            var settings=new ProjectSettings{DepthGamma=1.4,DepthFar=.1,DepthNear=.9,DepthCurve=curve};
            var adjusted=FineTuning.Depth(model,settings);
            // Monotonicity is checked along the first row, where depth rises with the column.
            check(adjusted.Depth.All(v=>float.IsFinite(v)&&v>=0&&v<=1)&&Enumerable.Range(1,159).All(i=>adjusted.Depth[i]>=adjusted.Depth[i-1]),"Depth curve is bounded and monotonic: "+curve);
            check(adjusted.Depth[0]==0&&adjusted.Depth[159]==1,"Depth clips preserve near and far endpoints: "+curve);
        }
        check(model.Depth.SequenceEqual(original)&&model.Luma.SequenceEqual(luma),"Depth shaping leaves original depth and photo tone intact");
        for(int pattern=0;pattern<3;pattern++){
            var settings=new ProjectSettings{PointPattern=pattern,PointSpacing=.1,Sharpness=0};
            var points=PortraitPoints.Generate(model,settings,0,0,160,160,16,16,0,0);
            var repeated=PortraitPoints.Generate(model,settings,0,0,160,160,16,16,0,0);
            check(points.SequenceEqual(repeated),"Point pattern is reproducible: "+pattern);
            for(int patch=0;patch<4;patch++){
                // The checks treat X as spanning -8 to 8 with one band per 4 units. 6400 is the
                // 40×160 pixels in a band, so band 2 should hold about 0.625×6400=4000 points.
                double density=points.Count(p=>p.X>=-8+patch*4&&p.X<-4+patch*4)/6400.0;
                check(Math.Abs(density-(.125+patch*.25))<.025,$"Pattern {pattern} gray patch {patch} density within 2.5%");
            }
            check(points.Select(p=>(p.X,p.Y)).Distinct().Count()==points.Count,"Point pattern has no stacked or duplicate XY positions: "+pattern);
            settings.ToneCutoff=.3;
            var cut=PortraitPoints.Generate(model,settings,0,0,160,160,16,16,0,0);
            // Band 0's tone of 0.125 is below the 0.3 cutoff, so no point may fall left of X=-4.
            check(cut.All(p=>p.X>=-4),"Tone cutoff removes dark patch without stray diffusion points: "+pattern);
            // mask is the model's own array, so this edit takes effect directly and is undone
            // below. Index 1610 is row 10, column 10, whose pixel centre is X=-8+10.5×0.1=-6.95
            // and Y=8-10.5×0.1=6.95.
            mask[1610]=0;
            var holed=PortraitPoints.Generate(model,settings,0,0,160,160,16,16,0,0);
            check(holed.All(p=>!(Math.Abs(p.X+6.95)<1e-6)||!(Math.Abs(p.Y-6.95)<1e-6)),"Point pattern respects cutout: "+pattern);
            mask[1610]=255;
        }
        var tunePixels=new byte[160*160*4];
        // Values run from 20 to 179 across each row, and checked would throw if any exceeded a
        // byte.
        for(int index=0;index<160*160;index++){byte value=checked((byte)(20+index%160));tunePixels[index*4]=tunePixels[index*4+1]=tunePixels[index*4+2]=value;tunePixels[index*4+3]=255;}
        var tuned=PortraitStudio.AutoTone(tunePixels,mask);
        var copy=(byte[])tunePixels.Clone();var copyMask=(byte[])mask.Clone();
        // Masks out and whitens the first 80 rows. Equal results show that the masked pixels'
        // colour plays no part.
        for(int index=0;index<160*160/2;index++){copyMask[index]=0;copy[index*4]=copy[index*4+1]=copy[index*4+2]=255;}
        var compared=PortraitStudio.AutoTone(copy,copyMask);var untouched=PortraitStudio.AutoTone(tunePixels,copyMask);
        check(compared==untouched,"Auto Tune ignores removed background");
        check(tuned.PhotoGamma>1&&tuned.PhotoBlackLift>=0&&tuned.PhotoBlackLift<=.2&&tuned.PhotoHighlightBrilliance>=.75,"Auto Tune lifts dark midtones within controls' limits");
        var noise=PortraitStudio.AutoTone(new byte[160*160*4],mask);
        check(noise.PhotoBlackLift==0&&noise.PhotoHighlightBrilliance==1&&noise.PhotoGamma==1,"Auto Tune avoids amplifying uniform black noise");
        bool emptyRejected=false;try{PortraitStudio.AutoTone(tunePixels,new byte[mask.Length]);}catch(InvalidOperationException){emptyRejected=true;}
        check(emptyRejected,"Auto Tune explains an empty cutout");
        var studio=new ProjectSettings{DepthGamma=1.3,DepthFar=.1,DepthNear=.85,DepthCurve=-.4,PointPattern=2,ToneCutoff=.15,SoftenDepthRidges=true};
        string path=Path.Combine(output,"portrait-studio.k3dproj");
        ProjectFile.Save(path,new ProjectData(tunePixels,mask,160,160,studio,model));
        var loaded=ProjectFile.Load(path).Settings;
        check(JsonSerializer.Serialize(studio)==JsonSerializer.Serialize(loaded),"All portrait studio settings survive project round trip");
        var defaults=JsonSerializer.Deserialize<ProjectSettings>("{\"Depth\":6}")!;
        check(defaults.DepthGamma==1&&defaults.DepthNear==1&&defaults.DepthFar==0&&defaults.DepthCurve==0&&defaults.PointPattern==0&&defaults.ToneCutoff==0,"Missing settings in older projects use matching defaults");
        studio.DepthGamma=double.NaN;bool invalidRejected=false;try{PortraitStudio.Validate(studio);}catch(InvalidDataException){invalidRejected=true;}
        check(invalidRejected,"Invalid studio numbers are rejected");

        string depthPngPath=Path.Combine(output,"depth-16bit.png");PortraitStudio.SavePng(depthPngPath,PortraitStudio.DepthImage(model));
        using var pngStream=File.OpenRead(depthPngPath);var frame=BitmapDecoder.Create(pngStream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad).Frames[0];
        // The stride of 320 is 160 pixels times two bytes.
        var gray16=new ushort[160*160];frame.CopyPixels(gray16,320,0);
        // Depth 0 must map to 0 and depth 1 to 65535, and a nonzero second column shows
        // intermediate depths are not rounded away.
        check(frame.Format==System.Windows.Media.PixelFormats.Gray16&&gray16[0]==0&&gray16[159]==ushort.MaxValue&&gray16[1]>0,"Depth PNG round trip preserves 16-bit grayscale and near/far convention");

        var previewScene=SceneBuilder.Build(model,new ProjectSettings{SoftenDepthRidges=true,DepthGamma=1.5,DepthCurve=.5,Layout=LayoutMode.Portrait});
        check(previewScene.ProcessedDepth!=null&&previewScene.ProcessedDepth.Depth.All(float.IsFinite),"Scene exposes final processed depth for matching preview and export");
    }
}
