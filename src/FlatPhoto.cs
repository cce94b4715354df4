/*
 * Builds the photo side of a flat or relief portrait, along with the response curve that sets its
 * final engraving tones. FlatPhoto.FromPhoto turns a BGRA photo and cutout into a model on a
 * constant 0.5 depth plane. It keeps the full-resolution luma and mask next to a grid that is
 * downsampled only for large photos, and Flatten and Settings move an existing model and its
 * settings into the same flat mode. PortraitTexture.Create then bakes that model's tones into an
 * 8-bit grayscale image, maps each mesh vertex back to photo coordinates and keeps only triangles
 * facing +Z. The tests check the texture against PortraitToneQuality.Map and round-trip the
 * curve's settings through a project file.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace TalmeLor;

/// <summary>
/// Texture payload: a Gray8 image, one UV per mesh vertex in the same order as mesh.Vertices, and
/// the subset of triangle indices that face +Z.
/// </summary>
public sealed class PortraitTexture
{
    public required BitmapSource Image { get; init; }
    public required Point[] UV { get; init; }
    public required int[] FrontIndices { get; init; }

    /// <summary>
    /// Tones come from the photo fields whenever PhotoLuma is set, so the image keeps the photo's
    /// full resolution even when the depth grid is smaller. UVs are normalised by the model grid
    /// size, so they fit either image. A vertex at X=cx-width/2 maps to column minX and one at
    /// cx+width/2 maps to minX+cropW. V is flipped, so the top edge Y=cy+height/2 lands at
    /// 1-minY/model.Height.
    /// </summary>
    public static PortraitTexture Create(DepthMeshResult model,ProjectSettings settings,MeshData mesh,int minX,int minY,int cropW,int cropH,double width,double height,double cx,double cy)
    {
        // The mask is indexed with the same y*w+x layout as the tones, so it must have w×h entries
        // for whichever size is chosen below.
        var luma=model.PhotoLuma??model.Luma??Enumerable.Repeat(1f,model.Width*model.Height).ToArray();
        var mask=model.PhotoMask??model.Mask;
        int w=model.PhotoLuma!=null?model.PhotoWidth:model.Width,h=model.PhotoLuma!=null?model.PhotoHeight:model.Height;
        var pixels=new byte[w*h];
        // Each byte is the tone scaled to 0–255 and multiplied by the mask fraction. A tone of 0.8
        // gives 204 under mask 255 and 0 under mask 0, so cut-out areas come out black.
        for(int y=0;y<h;y++)for(int x=0;x<w;x++)pixels[y*w+x]=(byte)Math.Round(255*PortraitPoints.PhotoTone(luma,w,h,x,y,settings)*mask[y*w+x]/255);
        // The stride is w because Gray8 uses one byte per pixel, and Freeze makes the bitmap
        // immutable so other threads can read it.
        var image=BitmapSource.Create(w,h,96,96,System.Windows.Media.PixelFormats.Gray8,null,pixels,w);image.Freeze();

        // Map each vertex of the generated mesh onto its original source photo position.
        var uv=mesh.Vertices.Select(p=>new Point((minX+(p.X-cx+width/2)/width*cropW)/model.Width,1-(minY+(cy+height/2-p.Y)/height*cropH)/model.Height)).ToArray();
        // A triangle is kept only if its normal has a positive Z, meaning it winds
        // counter-clockwise when seen from +Z. Back faces, faces at right angles to the plane and
        // degenerate triangles are dropped. Indices are read in threes, so mesh.Indices must hold
        // whole triangles.
        var indices=new List<int>();
        for(int i=0;i<mesh.Indices.Count;i+=3){
            int a=mesh.Indices[i],b=mesh.Indices[i+1],c=mesh.Indices[i+2];
            var normal=Vector3D.CrossProduct(mesh.Vertices[b]-mesh.Vertices[a],mesh.Vertices[c]-mesh.Vertices[a]);
            if(normal.Z>0)indices.AddRange([a,b,c]);
        }
        return new PortraitTexture{Image=image,UV=uv,FrontIndices=indices.ToArray()};
    }
}

/// <summary>
/// The final engraving response is a gamma on the clamped tone followed by a soft shoulder. The
/// shoulder compresses tones above 0.45 so that an input of 1 lands exactly at the peak.
/// </summary>
public static class PortraitToneQuality
{
    public const double MinimumPeak=.55,MaximumPeak=1;
    public const double MinimumGamma=.5,MaximumGamma=2.5;
    /// <summary>
    /// The shoulder starts below MinimumPeak, so the headroom peak-0.45 is always positive and the
    /// shoulder's scale stays finite.
    /// </summary>
    const double ShoulderStart=.45;

    public static void Validate(ProjectSettings settings)=>Validate(settings.EngravingPeakTone,settings.EngravingGamma);

    /// <summary>
    /// Both bounds are inclusive, and NaN or infinite values fail the IsFinite tests first.
    /// </summary>
    public static void Validate(double peak,double gamma)
    {
        if(!double.IsFinite(peak)||peak<MinimumPeak||peak>MaximumPeak||
            !double.IsFinite(gamma)||gamma<MinimumGamma||gamma>MaximumGamma)
            throw new InvalidDataException("Invalid engraving tone curve. White level must be 0.55–1.00 and midtone response 0.50–2.50.");
    }

    public static double Map(double value,ProjectSettings settings)=>Map(value,settings.EngravingPeakTone,settings.EngravingGamma);

    public static double Map(double value,double peak,double gamma)
    {
        Validate(peak,gamma);
        if(!double.IsFinite(value))throw new InvalidDataException("Invalid input engraving tone.");
        // The power is skipped at gamma 1, so the neutral curve returns the clamped input bit for
        // bit.
        double mapped=Math.Clamp(value,0,1);if(gamma!=1)mapped=Math.Pow(mapped,gamma);
        // A peak of 1 means no shoulder, and tones at or below 0.45 always pass through unchanged.
        if(peak==MaximumPeak||mapped<=ShoulderStart)return mapped;
        // The shoulder is a rational curve with slope 1 at t=0, so it joins the linear part
        // without a kink and reaches the peak at t=1; since scale is never negative, it also keeps
        // rising. With peak 0.75: available is 0.3 and scale is 0.55/0.3-1≈0.833. Input 1 gives
        // t=1 and 0.45+0.55/1.833=0.75, while input 0.725 gives t=0.5 and about 0.644.
        double range=MaximumPeak-ShoulderStart,available=peak-ShoulderStart,scale=range/available-1,t=(mapped-ShoulderStart)/range;
        return ShoulderStart+range*t/(1+scale*t);
    }
}

/// <summary>
/// Self-checks for the response curve and its effect on a flat-photo scene. check receives each
/// result with its message, and output is the folder for the round-trip project file.
/// </summary>
internal static class PortraitToneQualityTests
{
    public static void Run(Action<bool,string>check,string output)
    {
        var neutralSettings=new ProjectSettings();double[] grid={.55,.7,.85,1},responses={.5,1,1.3,2.5};
        // Uses exact equality at every 1/4096 step, which can hold only because Map skips both the
        // power and the shoulder for the neutral settings.
        bool neutral=true;for(int i=0;i<=4096;i++)neutral&=PortraitToneQuality.Map(i/4096.0,neutralSettings)==i/4096.0;
        check(neutral,"Neutral engraving curve leaves existing tones exactly unchanged");

        foreach(double peak in grid)foreach(double response in responses){
            double previous=-1;bool ordered=true;
            // Values must rise strictly and never exceed the peak. After the loop, previous holds
            // Map(1), which must equal the peak.
            for(int i=0;i<=4096;i++){double mapped=PortraitToneQuality.Map(i/4096.0,peak,response);ordered&=double.IsFinite(mapped)&&mapped>previous&&mapped>=0&&mapped<=peak+1e-12;previous=mapped;}
            check(ordered&&PortraitToneQuality.Map(0,peak,response)==0&&Math.Abs(previous-peak)<1e-12,$"Engraving curve remains ordered with black preserved and peak {peak:0.00}, response {response:0.00}");
        }
        check(PortraitToneQuality.Map(.20,.75,1)==.20&&PortraitToneQuality.Map(.40,.75,1)==.40,"Soft white limit leaves dark eye and mouth tones unchanged");
        var faceStep=new[]{.7,.8,.9,1.0}.Select(v=>PortraitToneQuality.Map(v,.85,1)).ToArray();
        check(faceStep.Zip(faceStep.Skip(1),(a,b)=>Math.Round(a*255)<Math.Round(b*255)).All(v=>v),"Representative skin highlights remain distinct in the 8-bit export texture");
        // The one-sided slopes over 1e-6 on either side of the shoulder start must agree within
        // 1e-4.
        double below=(PortraitToneQuality.Map(.45,.75,1)-PortraitToneQuality.Map(.449999,.75,1))/.000001,above=(PortraitToneQuality.Map(.450001,.75,1)-PortraitToneQuality.Map(.45,.75,1))/.000001;
        check(Math.Abs(below-above)<.0001,"Soft white curve joins the shadows without a tonal kink");
        check(PortraitToneQuality.Map(.5,1,1.3)<.5&&PortraitToneQuality.Map(.5,1,.7)>.5,"Midtone response can darken or lighten without changing black or peak white");
        // Each pair is non-finite or lies just outside one limit.
        foreach(var(peak,response)in new[]{(double.NaN,1.0),(double.PositiveInfinity,1.0),(.54,1.0),(1.01,1.0),(1.0,.49),(1.0,2.51),(1.0,double.NaN)}){
            bool rejected=false;try{PortraitToneQuality.Validate(peak,response);}catch(InvalidDataException){rejected=true;}
            check(rejected,"Invalid engraving response rejected before processing");
        }
        bool nonFiniteRejected=false;try{PortraitToneQuality.Map(double.NaN,1,1);}catch(InvalidDataException){nonFiniteRejected=true;}
        check(nonFiniteRejected,"Non-finite source tone cannot enter an export");

        var rgba=new byte[64*64*4];var mask=Enumerable.Repeat<byte>(255,64*64).ToArray();
        // A horizontal ramp from 0 to 255 with equal colour channels, so BGRA order does not
        // matter; the first three rows and columns are cut out.
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){int i=y*64+x;byte value=(byte)Math.Round(x*255.0/63);rgba[i*4]=rgba[i*4+1]=rgba[i*4+2]=value;rgba[i*4+3]=255;if(x<3||y<3)mask[i]=0;}
        var flat=FlatPhoto.FromPhoto(rgba,mask,64,64);
        var converted=new ProjectSettings{FlatPhoto=true,Sharpness=0,PointPattern=2,PointSpacing=.22};
        var toned=PortraitEnhancements.Clone(converted);toned.EngravingPeakTone=.82;toned.EngravingGamma=1.2;
        var defaultScene=SceneBuilder.Build(flat,converted);
        var toneScene=SceneBuilder.Build(flat,toned);
        var actualTexture=new byte[64*64];toneScene.Texture.Image.CopyPixels(actualTexture,64,0);
        bool textureMatches=true,maskUntouched=true;
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){
            int i=y*64+x;double raw=PortraitPoints.PhotoTone(flat.PhotoLuma,64,64,x,y,converted);
            // The expected byte applies the response once to the tone computed under the
            // unmodified settings and then scales by the mask. The check therefore requires the
            // texture to include the response exactly once.
            byte expected=(byte)Math.Round(255*PortraitToneQuality.Map(raw,toned)*mask[i]/255.0);
            textureMatches&=actualTexture[i]==expected;if(mask[i]==0)maskUntouched&=actualTexture[i]==0;
        }
        check(textureMatches&&actualTexture.Max()<=Math.Round(255*toned.EngravingPeakTone),"Photo OBJ texture uses the final response at every pixel and respects the soft white limit");
        check(maskUntouched&&flat.PhotoMask.SequenceEqual(mask),"Engraving response leaves the cutout unchanged");
        var defaultPoints=defaultScene.Points.ToHashSet();
        // The toned scene must have fewer points, and every point it keeps must appear at the same
        // coordinates in the default scene.
        check(toneScene.Points.Count>0&&toneScene.Points.Count<defaultScene.Points.Count&&toneScene.Points.All(defaultPoints.Contains),"Lower engraving tones remove stochastic dots without moving retained points");
        check(toneScene.Portrait.Vertices.SequenceEqual(defaultScene.Portrait.Vertices)&&toneScene.Portrait.Indices.SequenceEqual(defaultScene.Portrait.Indices),"Output tone response changes photo and density without changing depth geometry");
        var brushOverride=PortraitEnhancements.Clone(toned);
        brushOverride.ToneBrush=Enumerable.Repeat(.5f,65536).ToArray();
        // A single white pixel is the brightest input, so it tests the upper bound directly.
        check(PortraitPoints.PhotoTone(new[]{1f},1,1,0,0,brushOverride)<=toned.EngravingPeakTone+1e-12,"A brighten brush cannot override the final engraving white level");

        string project=Path.Combine(output,"engraving-tone-roundtrip.k3dproj");
        ProjectFile.Save(project,new ProjectData(rgba,mask,64,64,toned,flat));
        var reopened=ProjectFile.Load(project);
        check(reopened.Settings.EngravingPeakTone==.82&&reopened.Settings.EngravingGamma==1.2,"Final engraving response survives project save and reopen");
        var reopenedScene=SceneBuilder.Build(reopened.Depth,reopened.Settings);
        var reopenedTexture=new byte[64*64];reopenedScene.Texture.Image.CopyPixels(reopenedTexture,64,0);
        check(reopenedScene.Points.SequenceEqual(toneScene.Points)&&reopenedTexture.SequenceEqual(actualTexture),"Reopened project reproduces identical engraving texture and dots");
        // JSON without the engraving fields must deserialise to peak 1 and gamma 1, the neutral
        // curve.
        var older=JsonSerializer.Deserialize<ProjectSettings>("{\"PhotoGamma\":1.2}")!;
        check(older.EngravingPeakTone==1&&older.EngravingGamma==1,"Older project files default to the unchanged engraving response");
    }
}

/// <summary>
/// Flat grayscale photo mode: the photo itself is the model, on a depth plane of 0.5, and the
/// settings drop lettering, layers and every depth pass while keeping the tone settings.
/// </summary>
public static class FlatPhoto
{
    /// <summary>
    /// Reads 4-byte BGRA pixels. Only the first width×height mask entries are used, copied by the
    /// range slice, and the photo fields keep the full size.
    /// </summary>
    public static DepthMeshResult FromPhoto(byte[] bgra,byte[] mask,int width,int height)
    {
        var photoMask=mask[..(width*height)];var photoLuma=new float[width*height];
        // The same Rec. 709 expression as MainWindow.AddPhotoTone, so both give identical tones.
        for(int i=0;i<photoLuma.Length;i++){int o=i*4;photoLuma[i]=(0.2126f*bgra[o+2]+0.7152f*bgra[o+1]+0.0722f*bgra[o])/255f;}
        // w and h start as the photo size and change only in the large-photo branch. There each
        // cell takes the pixel nearest its centre: a 4000-wide photo on a 1000-wide grid samples
        // columns 2, 6, 10 and so on, and Math.Min keeps the last index in range.
        int w=width,h=height;byte[] gridMask;float[] luma;
        // Small photos keep their own grid, so Mask and Luma equal the photo fields and a
        // reopened project (which saves only Mask, Depth and Luma) rebuilds identically.
        if(Math.Max(width,height)<=DepthQuality.MaxEdge){gridMask=(byte[])photoMask.Clone();luma=(float[])photoLuma.Clone();}
        else{
            (w,h)=DepthQuality.GridSize(width,height,DepthQuality.MaxEdge,DepthQuality.MaxEdge,"High Detail");gridMask=new byte[w*h];luma=new float[w*h];
            // Each cell samples the photo pixel under its centre, as AddPhotoTone does.
            for(int gy=0;gy<h;gy++)for(int gx=0;gx<w;gx++){int px=Math.Min(width-1,(int)((gx+0.5)*width/w)),py=Math.Min(height-1,(int)((gy+0.5)*height/h));gridMask[gy*w+gx]=photoMask[py*width+px];luma[gy*w+gx]=photoLuma[py*width+px];}
        }
        // The preview is flat mid-grey, with its alpha taken from the grid mask so that only the
        // cutout shows.
        var bgraPreview=new byte[w*h*4];
        for(int i=0;i<w*h;i++){bgraPreview[i*4]=bgraPreview[i*4+1]=bgraPreview[i*4+2]=128;bgraPreview[i*4+3]=gridMask[i];}
        // Depth is 0.5 everywhere. PhotoLuma and PhotoMask stay at full resolution for
        // PortraitTexture.Create, while Luma and Mask follow the grid.
        return new DepthMeshResult{Width=w,Height=h,Depth=Enumerable.Repeat(.5f,w*h).ToArray(),Mask=gridMask,PreviewBgra=bgraPreview,Luma=luma,PhotoLuma=photoLuma,PhotoMask=photoMask,PhotoWidth=width,PhotoHeight=height};
    }

    /// <summary>
    /// A new model on the 0.5 depth plane without brush edits; SceneBuilder later puts every vertex
    /// and point on the zero-relief plane.
    /// </summary>
    public static DepthMeshResult Flatten(DepthMeshResult model)=>
        new(){Width=model.Width,Height=model.Height,Depth=Enumerable.Repeat(.5f,model.Width*model.Height).ToArray(),Mask=model.Mask,PreviewBgra=model.PreviewBgra,Luma=model.Luma,PhotoLuma=model.PhotoLuma,PhotoMask=model.PhotoMask,PhotoWidth=model.PhotoWidth,PhotoHeight=model.PhotoHeight};

    /// <summary>
    /// A copy of the settings for flat mode; the caller's object, and so its text style choices,
    /// stays as it was. Tone, pattern, spacing, crystal and offsets are kept.
    /// </summary>
    public static ProjectSettings Settings(ProjectSettings s)
    {
        var flat=PortraitEnhancements.Clone(s);
        flat.FlatPhoto=true;flat.Layout=LayoutMode.Portrait;flat.PortraitLayers=1;flat.PhotoDetailMm=0;
        flat.SoftenDepthRidges=false;flat.RepairDepthSpikes=false;flat.DepthSmoothing=0;flat.InvertDepth=false;
        // Gamma 1, far 0, near 1 and curve 0 are the defaults the studio tests expect for older
        // projects, and default settings leave FineTuning.Depth output equal to its input there.
        flat.DepthGamma=1;flat.DepthFar=0;flat.DepthNear=1;flat.DepthCurve=0;
        return flat;
    }
}
