/*
 * Enlarges a BGRA photo and its cutout mask by a factor of 2 or 4. Size validates the request
 * before anything is allocated. Axis precomputes four source taps and cubic weights per output
 * column or row. Upscale runs rows in parallel, resampling colour in premultiplied form and the
 * mask bilinearly, then caps the mask at the resampled alpha.
 */
using System.Threading.Tasks;

namespace TalmeLor;

/// <summary>Deterministic high-quality photo enlargement. Supports 2× and 4× factors and limits each side to MaxEdge pixels.</summary>
public static class PhotoUpscaling
{
    public const int MaxEdge=4096;
    public static (int Width,int Height) Size(int width,int height,int factor)
    {
        // Rejects images narrower or shorter than 2 pixels and any factor other than 2 or 4.
        if(width<2||height<2||factor is not (2 or 4))throw new ArgumentException("Choose 2× or 4× upscaling.");
        // The long multiply keeps the size test from overflowing int before comparing with
        // MaxEdge.
        if((long)width*factor>MaxEdge||(long)height*factor>MaxEdge)throw new ArgumentException("Upscaled photos can be at most 4096 pixels per side. Choose 2× or crop first.");
        return (width*factor,height*factor);
    }
    /// <summary>
    /// The Keys cubic with a = -0.5 (Catmull-Rom): 1 at 0, 0 at ±1 and ±2, and its four weights sum
    /// to 1. Negative lobes can overshoot the 0–255 range.
    /// </summary>
    static double Kernel(double x){x=Math.Abs(x);return x<=1?(1.5*x-2.5)*x*x+1:x<2?((-.5*x+2.5)*x-4)*x+2:0;}
    static (int[] Indices,double[] Weights) Axis(int input,int output)
    {
        var indices=new int[output*4];var weights=new double[indices.Length];
        for(int d=0;d<output;d++){
            // Maps output pixel centres onto source centres. For input 4 and output 8 at d=0,
            // source = -.25 and first = -1, so the taps are x = -2…1, clamped to 0,0,0,1.
            double source=(d+.5)*input/output-.5;int first=(int)Math.Floor(source);
            for(int i=0;i<4;i++){int x=first+i-1;
                indices[d*4+i]=Math.Clamp(x,0,input-1);
                weights[d*4+i]=Kernel(source-x);
            }
        }
        return(indices,weights);
    }
    public static PhotoFrame Upscale(PhotoFrame source,int factor)
    {
        var (width,height)=Size(source.Width,source.Height,factor);
        var (xs,xw)=Axis(source.Width,width);var (ys,yw)=Axis(source.Height,height);
        var pixels=new byte[width*height*4];var mask=new byte[width*height];
        // Each iteration writes only its own row, so the rows share no written state.
        Parallel.For(0,height,new ParallelOptions{MaxDegreeOfParallelism=Math.Min(4,Environment.ProcessorCount)},y=>{
            for(int x=0;x<width;x++){
                double b=0,g=0,r=0,alpha=0;
                for(int yi=0;yi<4;yi++)for(int xi=0;xi<4;xi++){
                    int q=(ys[y*4+yi]*source.Width+xs[x*4+xi])*4;double w=xw[x*4+xi]*yw[y*4+yi];
                    double sourceAlpha=source.Pixels[q+3]/255.0;
                    alpha+=w*sourceAlpha;
                    b+=w*sourceAlpha*source.Pixels[q];g+=w*sourceAlpha*source.Pixels[q+1];r+=w*sourceAlpha*source.Pixels[q+2];
                }
                // Alpha is clamped because cubic overshoot can leave its 0–1 range.
                int o=(y*width+x)*4;pixels[o+3]=Byte(Math.Clamp(alpha,0,1)*255);
                // Resample premultiplied color, then restore ordinary color from that
                // interpolation. Independent alpha interpolation lets excluded
                // background colour bleed into semi-transparent edge pixels.
                if(alpha>1e-8){pixels[o]=Byte(b/alpha);pixels[o+1]=Byte(g/alpha);pixels[o+2]=Byte(r/alpha);}
                // Same centre mapping as Axis, clamped so the bilinear taps stay inside the source
                // mask.
                double fx=Math.Clamp((x+.5)/factor-.5,0,source.Width-1),fy=Math.Clamp((y+.5)/factor-.5,0,source.Height-1);
                int i0=(int)fx,j0=(int)fy,i1=Math.Min(source.Width-1,i0+1),j1=Math.Min(source.Height-1,j0+1);double xf=fx-i0,yf=fy-j0;
                double bilinear=(1-yf)*((1-xf)*source.Mask[j0*source.Width+i0]+xf*source.Mask[j0*source.Width+i1])+yf*((1-xf)*source.Mask[j1*source.Width+i0]+xf*source.Mask[j1*source.Width+i1]);
                // Taking the minimum keeps the cutout no more opaque than the resampled pixel
                // alpha.
                mask[y*width+x]=Math.Min(pixels[o+3],Byte(bilinear));
            }
        });
        return new(pixels,mask,width,height);
    }
    /// <summary>
    /// Rounds, then clamps, so overshoot from the cubic kernel cannot wrap around when cast to
    /// byte.
    /// </summary>
    static byte Byte(double v)=>(byte)Math.Clamp((int)Math.Round(v),0,255);
}
