/*
 * Exercises the depth, point-sampling, tone, mesh and export helpers through a supplied check
 * callback, each call pairing a pass condition with a description. Most cases build small
 * synthetic depth maps, masks or luma images whose expected result can be worked out by hand, and
 * some assert that the input arrays are unchanged afterwards. Several locals are reused in later
 * cases. `settings` is mutated step by step from the Detail=1, Sharpness=0 baseline onward. `mask`
 * is the same array as both `rendered.Mask` and `rendered.PhotoMask`, so filling it near the end
 * empties that cutout. `scene` is built before the ridge-spike case and only oriented afterwards.
 */
using System.Windows.Media.Media3D;

namespace TalmeLor;

public static class PhotoQualityTests
{
    public static void Run(Action<bool,string> check)
    {
        // A chain of five edges joins neighbours 0–5 with a 0.2 limit, and the depth jumps from 0
        // to 3 between indices 2 and 3. The tolerance .20000001 leaves room for floating-point
        // rounding at exactly 0.2.
        double[]depths={0,0,0,3,3,3};var edges=Enumerable.Range(0,5).Select(i=>(i,i+1,.2)).ToArray();var limited=DepthRidges.Limit(depths,edges);
        check(edges.All(x=>Math.Abs(limited[x.Item1]-limited[x.Item2])<=.20000001),"Ridge repair bounds abrupt depth steps");
        check(depths[3]==3&&limited.All(v=>v>=0&&v<=3),"Ridge repair preserves source and depth range");
        var smooth=new double[]{0,.1,.2,.3,.4,.5};check(DepthRidges.Limit(smooth,edges).Zip(smooth).All(p=>Math.Abs(p.First-p.Second)<1e-10),"Ridge repair leaves gentle slopes unchanged");
        // The two edges share no vertex, so the 0 pair and the 3.0 pair form separate components
        // and must keep their values.
        check(DepthRidges.Limit(new[]{0,0,3.0,3.0},new[]{(0,1,.2),(2,3,.2)}).SequenceEqual(new[]{0,0,3.0,3.0}),"Ridge repair does not bridge disconnected cutout regions");
        var full=Enumerable.Repeat(.5f,200*200).ToArray();var mask=Enumerable.Repeat((byte)255,200*200).ToArray();var photo=new float[200*200];
        // Integer division x/50 splits the photo into four 50-pixel columns with luma .125, .375,
        // .625 and .875.
        for(int y=0;y<200;y++)for(int x=0;x<200;x++)photo[y*200+x]=(x/50)*.25f+.125f;
        var rendered=new DepthMeshResult{Width=200,Height=200,Depth=full,Mask=mask,PreviewBgra=new byte[160000],PhotoLuma=photo,PhotoMask=mask,PhotoWidth=200,PhotoHeight=200};
        var settings=new ProjectSettings{Detail=1};var portrait=PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0);
        // The bins assume X spans -10 to 10 across the 20-unit width, so each 5-unit bin covers
        // 50×200 = 10000 pixels. Points per pixel should match that bin's luma, for example about
        // 1250 points for the .125 patch.
        for(int bin=0;bin<4;bin++)check(Math.Abs(portrait.Count(p=>p.X>=-10+bin*5&&p.X<-5+bin*5)/10000d-(0.125+bin*.25))<.018,$"Point density reproduces gray patch {bin+1} within 1.8%");
        var repeat=PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0);
        check(portrait.SequenceEqual(repeat),"Photographic point sampling is deterministic");
        check(portrait.Select(p=>(Math.Round(p.X,8),Math.Round(p.Y,8))).Distinct().Count()==portrait.Count,"No duplicate portrait XY positions");
        // Maps each point to a 0.1-unit cell; X = -9.95 gives (0.05)/.1 - .5 = 0, cell 0. A set
        // the same size as the list means no two points share a cell.
        var cells=portrait.Select(p=>((int)Math.Round((p.X+10)/.1-.5),(int)Math.Round((10-p.Y)/.1-.5))).ToHashSet();
        check(cells.Count==portrait.Count,"Point placement honors the minimum lateral grid spacing");
        settings.Detail=2;var dense=PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0);
        check(dense.Count>portrait.Count*2.6,"High Detail contains more actual points than Standard");
        settings.PhotoBrightness=.7;var dim=PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0);
        check(dim.Count<dense.Count*.8,"Brightness changes exported point density");
        // x/10 % 2 makes vertical stripes 10 pixels wide, alternating luma 0 and 1.
        var textured=new float[200*200];for(int y=0;y<200;y++)for(int x=0;x<200;x++)textured[y*200+x]=(x/10)%2;
        // The 2×2 depth grid has columns of depth 0 and 1, so detail finer than a cell can only
        // come from the 200×200 photo.
        var coarseDepth=new DepthMeshResult{Width=2,Height=2,Mask=[255,255,255,255],Depth=[0,1,0,1],Luma=[.5f,.5f,.5f,.5f],PreviewBgra=new byte[16],PhotoLuma=textured,PhotoMask=mask,PhotoWidth=200,PhotoHeight=200};
        settings=new ProjectSettings{Detail=1};var native=PortraitPoints.Generate(coarseDepth,settings,0,0,2,2,20,20,0,0);
        // With 20 units over 200 pixels, one unit is one 10-pixel stripe, and odd unit indices are
        // the luma-1 stripes.
        int stripedNative=native.Count(p=>(int)Math.Floor(p.X+10)%2==1);
        check(stripedNative>native.Count*.9,"Full-resolution photo detail survives a coarse depth grid");
        // Points interpolated across the 0→1 column change yield many distinct Z values rather
        // than two levels.
        check(native.Select(p=>Math.Round(p.Z,4)).Distinct().Count()>50,"Interpolated depth avoids nearest-neighbor terraces");
        settings=new ProjectSettings{Detail=1,Sharpness=0};var baseline=PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0);
        settings.PhotoGamma=2;
        check(PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0).Count>baseline.Count*1.2,"Gamma increases midtone point density");
        settings.PhotoGamma=1;settings.BlackPoint=.3;
        check(PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0).Count<baseline.Count*.85,"Black level removes dark-tone points");
        settings.BlackPoint=0;settings.PointSpacing=.2;
        check(PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0).Count<baseline.Count*.3,"Exact spacing controls exported point density");
        // The clone lets the check confirm that FineTuning.Depth returned new data and left
        // coarseDepth.Depth alone.
        var original=(float[])coarseDepth.Depth.Clone();var inverted=FineTuning.Depth(coarseDepth,new ProjectSettings{InvertDepth=true});
        check(inverted.Depth.SequenceEqual(original.Select(v=>1-v))&&coarseDepth.Depth.SequenceEqual(original),"Depth reversal preserves the original depth data");
        var smoothed=FineTuning.Depth(coarseDepth,new ProjectSettings{DepthSmoothing=2});
        check(smoothed.Depth[0]<.01&&smoothed.Depth[1]>.99&&coarseDepth.Depth.SequenceEqual(original),"Depth smoothing preserves a large coherent depth boundary and source data");
        // A 9×9 flat field at .5 with a .03 bump at the centre, index 40 = (4,4).
        var ripples=Enumerable.Repeat(.5f,81).ToArray();ripples[40]=.53f;
        var detailSmoothed=FineTuning.Depth(new DepthMeshResult{Width=9,Height=9,Depth=ripples,Mask=Enumerable.Repeat((byte)255,81).ToArray(),PreviewBgra=new byte[324]},new ProjectSettings{DepthSmoothing=1});
        check(detailSmoothed.Depth[40]>.5&&detailSmoothed.Depth[40]<.515&&ripples[40]==.53f,"Smoothing reduces small surface ripples without modifying source depth");
        // Two BGRA pixels, opaque black then opaque white, sampled along x within one row.
        var raw=new byte[]{0,0,0,255,255,255,255,255};var sourceMask=new byte[]{255,255};
        check(Math.Abs(AiDepthEstimator.SampleInput(raw,sourceMask,2,1,.5,0,2)-.5)<.000001,"AI input interpolates between source pixels");
        check(AiDepthEstimator.SampleInput(raw,sourceMask,2,1,-.5,0,2)==0&&AiDepthEstimator.SampleInput(raw,sourceMask,2,1,2,0,2)==1,"AI input clamps image boundaries");
        check(Math.Abs(AiDepthEstimator.SampleInput(raw,new byte[]{255,0},2,1,.5,0,2)-.46)<.000001,"Excluded background color cannot bleed into AI cutout edges");
        check(Math.Abs(AiDepthEstimator.SampleInput(raw,new byte[]{128,255},2,1,0,0,2)-.458196078431372549)<.000001,"AI input preserves fractional cutout coverage");
        // 16 rows of 512 columns alternating 0 and 1 per column, so any reduction below 512 wide
        // would lose the pattern.
        var detailedSource=Enumerable.Range(0,8192).Select(i=>(i%512)%2*1f).ToArray();
        var highMesh=PortraitPoints.MeshGrid(Enumerable.Repeat((byte)255,detailedSource.Length).ToArray(),detailedSource,512,16,512);
        check(highMesh.Width==512&&highMesh.Depth.SequenceEqual(detailedSource),"High Detail mesh retains depth features lost by the former 240-pixel cap");
        var scene=new SceneData();scene.Points.Add(new(1,2,3));scene.Points.Add(new(4,6,8));
        // Columns 0–3 hold .2 and columns 4–8 hold .8. Index 38 (row 4, column 2) is an interior
        // spike to 1, and index 0 is a corner spike to .95, both inside the .2 region.
        var stepped=Enumerable.Range(0,81).Select(i=>i%9>=4?.8f:.2f).ToArray();stepped[38]=1f;stepped[0]=.95f;
        var spikes=FineTuning.Depth(new DepthMeshResult{Width=9,Height=9,Depth=stepped,Mask=Enumerable.Repeat((byte)255,81).ToArray(),PreviewBgra=new byte[324]},new ProjectSettings{RepairDepthSpikes=true});
        check(Math.Abs(spikes.Depth[38]-.2)<.001&&Math.Abs(spikes.Depth[0]-.2)<.001,"Depth repair removes isolated interior and boundary spikes");
        // Index 39 is column 3 on the low side and index 40 is column 4 on the high side, so the
        // step itself must survive.
        check(spikes.Depth[39]<.3&&spikes.Depth[40]>.7&&stepped[38]==1,"Depth repair retains a coherent depth step and preserves original values");
        // A 3×1 strip of bright luma pushed by 1.3 brightness would clip without protection, and
        // the check asks for three distinct values still below 1.
        var bright=new[]{.8f,.9f,1f};var protect=new ProjectSettings{Sharpness=0,PhotoBrightness=1.3,HighlightProtection=1};
        var preserved=Enumerable.Range(0,3).Select(i=>PortraitPoints.PhotoTone(bright,3,1,i,0,protect)).ToArray();
        check(preserved[0]<preserved[1]&&preserved[1]<preserved[2]&&preserved[2]<1,"Highlight protection retains bright-tone differences that clipping would erase");
        var subtle=Enumerable.Repeat(.5f,81).ToArray();subtle[40]=.55f;
        var flat=PortraitPoints.PhotoTone(subtle,9,9,4,4,new(){Sharpness=0});
        check(PortraitPoints.PhotoTone(subtle,9,9,4,4,new(){Sharpness=0,LocalContrast=.5})>flat,"Local contrast strengthens subtle photo detail independently of depth");
        var oriented=ExportProfiles.Orient(scene,1);
        // The expected mapping (1,2,3)→(1,-3,2) sends z into y negated and y into z, and distances
        // between points must stay the same.
        check(oriented.Points[0]==new Point3D(1,-3,2)&&(oriented.Points[1]-oriented.Points[0]).Length==(scene.Points[1]-scene.Points[0]).Length&&scene.Points[0]==new Point3D(1,2,3),"Z-up handoff preserves scale and original points");
        // Zeroing the shared mask array empties rendered.Mask and rendered.PhotoMask together.
        Array.Fill(mask,(byte)0);check(PortraitPoints.Generate(rendered,settings,0,0,200,200,20,20,0,0).Count==0,"Empty cutout produces no portrait points");
        // 90000 points sit at x=-2 and a single point at x=2 comes last, so the right-hand pixel
        // is lit only if every point is drawn.
        var render=PointRasterizer.Render(Enumerable.Repeat(new Point3D(-2,0,0),90000).Append(new(2,0,0)).ToList(),200,200,10,0,0,.1,0,new());
        // Stride 800 is 200 pixels × 4 BGRA bytes; byte 80563 is the alpha of pixel (140,100),
        // where the last point lands.
        var bgra=new byte[160000];render.CopyPixels(bgra,800,0);
        check(bgra[80563]>0,"Preview includes points after index 90,000 without decimation");
    }
}
