namespace TalmeLor;

/// <summary>Undo and redo over immutable photo frames. Frames are shared by reference, never copied.</summary>
public sealed class PhotoHistory
{
    readonly List<PhotoFrame> undo=[],redo=[];
    public PhotoFrame Current{get;private set;}
    public bool CanUndo=>undo.Count>0;public bool CanRedo=>redo.Count>0;
    public PhotoHistory(PhotoFrame initial)=>Current=initial;
    /// <summary>
    /// A new frame makes the redo entries invalid; committing the current frame again changes nothing.
    /// </summary>
    public void Commit(PhotoFrame next)
    {
        if(ReferenceEquals(next,Current))return;
        undo.Add(Current);redo.Clear();Current=next;
    }
    public bool Undo(){if(!CanUndo)return false;redo.Add(Current);Current=undo[^1];undo.RemoveAt(undo.Count-1);return true;}
    public bool Redo(){if(!CanRedo)return false;undo.Add(Current);Current=redo[^1];redo.RemoveAt(redo.Count-1);return true;}
}

/// <summary>Pixel work of the photo editor. Every method returns a new frame and leaves its input alone.</summary>
public static class PhotoEditing
{
    /// <summary>
    /// Shrinks so the longer side is at most maxEdge, never enlarges. Each output pixel is the
    /// area average of the source pixels it covers.
    /// </summary>
    public static PhotoFrame Thumbnail(PhotoFrame source,int maxEdge)
    {
        double scale=Math.Min(1,(double)maxEdge/Math.Max(source.Width,source.Height));
        if(scale>=1)return source.Copy();
        int width=Math.Max(2,(int)Math.Round(source.Width*scale)),height=Math.Max(2,(int)Math.Round(source.Height*scale));
        var xs=Coverage(source.Width,width);var ys=Coverage(source.Height,height);
        var pixels=new byte[width*height*4];var mask=new byte[width*height];
        for(int y=0;y<height;y++)for(int x=0;x<width;x++)
        {
            double b=0,g=0,r=0,alpha=0,m=0,area=0;
            foreach(var (sy,wy) in ys[y])foreach(var (sx,wx) in xs[x])
            {
                int i=sy*source.Width+sx,q=i*4;double w=wx*wy,a=source.Pixels[q+3]/255.0;
                area+=w;alpha+=w*a;m+=w*source.Mask[i];
                b+=w*a*source.Pixels[q];g+=w*a*source.Pixels[q+1];r+=w*a*source.Pixels[q+2];
            }
            int o=(y*width+x)*4;pixels[o+3]=Byte(alpha/area*255);mask[y*width+x]=Byte(m/area);
            // Colour is averaged premultiplied and then divided by alpha, so transparent
            // background colour does not bleed into the edge, as in PhotoUpscaling.
            if(alpha>1e-8){pixels[o]=Byte(b/alpha);pixels[o+1]=Byte(g/alpha);pixels[o+2]=Byte(r/alpha);}
        }
        return new(pixels,mask,width,height);
    }
    /// <summary>
    /// For each output cell, the source indices it overlaps and how much of each (in source pixels).
    /// </summary>
    static List<(int Index,double Weight)>[] Coverage(int input,int output)
    {
        var cells=new List<(int,double)>[output];
        for(int d=0;d<output;d++)
        {
            double start=(double)d*input/output,end=(double)(d+1)*input/output;cells[d]=[];
            for(int i=(int)Math.Floor(start);i<Math.Min(input,(int)Math.Ceiling(end));i++)
            {
                double w=Math.Min(i+1,end)-Math.Max(i,start);if(w>0)cells[d].Add((i,w));
            }
        }
        return cells;
    }

    /// <summary>
    /// Applies the editor's adjustments. Zero for every value (and no grayscale) is neutral and
    /// returns the same pixels. Alpha and the mask are kept as they are.
    /// Exposure is in stops; contrast, shadows, highlights, saturation and warmth run from -1 to 1;
    /// sharpen from 0 to 1.
    /// </summary>
    public static PhotoFrame Apply(PhotoFrame source,PhotoAdjustments a)
    {
        int width=source.Width,height=source.Height,n=width*height;
        var c=new double[n*3];double gain=Math.Pow(2,a.Exposure);
        for(int i=0;i<n;i++)
        {
            // Channels in 0–1, in the frame's B, G, R order.
            double b=source.Pixels[i*4]/255.0,g=source.Pixels[i*4+1]/255.0,r=source.Pixels[i*4+2]/255.0;
            b*=gain;g*=gain;r*=gain;
            b=(b-.5)*(1+a.Contrast)+.5;g=(g-.5)*(1+a.Contrast)+.5;r=(r-.5)*(1+a.Contrast)+.5;
            // Shadows act most on dark pixels and highlights on bright ones, by up to a quarter of
            // the range.
            double l=Math.Clamp(Luma(b,g,r),0,1),lift=a.Shadows*.25*(1-l)*(1-l)+a.Highlights*.25*l*l;
            b+=lift;g+=lift;r+=lift;
            l=Luma(b,g,r);b=l+(b-l)*(1+a.Saturation);g=l+(g-l)*(1+a.Saturation);r=l+(r-l)*(1+a.Saturation);
            // Warmth moves red and blue in opposite directions.
            r+=a.Warmth*.1;b-=a.Warmth*.1;
            c[i*3]=Math.Clamp(b,0,1);c[i*3+1]=Math.Clamp(g,0,1);c[i*3+2]=Math.Clamp(r,0,1);
        }
        var pixels=new byte[n*4];Span<double> v=stackalloc double[3];
        for(int y=0;y<height;y++)for(int x=0;x<width;x++)
        {
            int i=y*width+x;
            for(int k=0;k<3;k++)
            {
                v[k]=c[i*3+k];
                if(a.Sharpen!=0)
                {
                    // Unsharp mask: the pixel moves away from its 3×3 neighbourhood mean (edges
                    // clamped).
                    double sum=0;
                    for(int dy=-1;dy<=1;dy++)for(int dx=-1;dx<=1;dx++)sum+=c[(Math.Clamp(y+dy,0,height-1)*width+Math.Clamp(x+dx,0,width-1))*3+k];
                    v[k]=Math.Clamp(v[k]+a.Sharpen*(v[k]-sum/9),0,1);
                }
            }
            if(a.Grayscale)v[0]=v[1]=v[2]=Luma(v[0],v[1],v[2]);
            for(int k=0;k<3;k++)pixels[i*4+k]=Byte(v[k]*255);
            pixels[i*4+3]=source.Pixels[i*4+3];
        }
        return new(pixels,(byte[])source.Mask.Clone(),width,height);
    }
    // Rec. 709 weights for B, G, R order, as FaceToneWindow uses.
    static double Luma(double b,double g,double r)=>.0722*b+.7152*g+.2126*r;
    static byte Byte(double v)=>(byte)Math.Clamp((int)Math.Round(v),0,255);
}
