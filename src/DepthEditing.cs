/*
 * Applies per-pixel depth corrections on top of an unchanged baseline depth map and records brush
 * strokes on those corrections with undo and redo. A DepthBrushSession keeps corrections as
 * offsets in the range -1 to 1. BeginStroke snapshots them, Stamp changes them in place, and
 * EndStroke pushes the snapshot as one undo step if anything changed. Preview runs the current
 * offsets through DepthEditing.Apply to produce the corrected depth and its grayscale preview.
 */
namespace TalmeLor;
public static class DepthEditing
{
    /// <summary>
    /// Shares the source arrays and only attaches the edits as BrushEdits; nothing is applied here.
    /// </summary>
    public static DepthMeshResult Copy(DepthMeshResult source,float[]? edits)=>new(){Width=source.Width,Height=source.Height,Depth=source.Depth,Mask=source.Mask,PreviewBgra=source.PreviewBgra,Luma=source.Luma,PhotoLuma=source.PhotoLuma,PhotoMask=source.PhotoMask,PhotoWidth=source.PhotoWidth,PhotoHeight=source.PhotoHeight,BrushEdits=edits};
    public static void Validate(float[] edits,int count){if(edits.Length!=count||edits.Any(v=>!float.IsFinite(v)||v is<-1 or>1))throw new InvalidDataException("Invalid depth brush corrections.");}
    // BrushEdits must participate in every depth calculation and
    // PreviewBgra, otherwise the 3D model, crystal preview, toolpaths
    // and ZIP would keep the original unbrushed shape.
    public static DepthMeshResult Apply(DepthMeshResult source,float[]? edits)
    {
        if(edits==null)return source;
        Validate(edits,source.Depth.Length);
        var depth=new float[edits.Length];var bgra=new byte[depth.Length*4];
        for(int i=0;i<depth.Length;i++)
        {
            // Only subject pixels (mask at least 128) take the offset, and the sum is clamped,
            // e.g. depth .9 plus .3 becomes 1.
            depth[i]=source.Mask[i]>=128?Math.Clamp(source.Depth[i]+edits[i],0,1):source.Depth[i];
            // Preview gray comes from the corrected depth and alpha from the mask; the returned
            // result carries no BrushEdits.
            byte v=(byte)Math.Round(depth[i]*255);bgra[i*4]=bgra[i*4+1]=bgra[i*4+2]=v;bgra[i*4+3]=source.Mask[i];
        }
        return new(){Width=source.Width,Height=source.Height,Depth=depth,Mask=source.Mask,PreviewBgra=bgra,Luma=source.Luma,PhotoLuma=source.PhotoLuma,PhotoMask=source.PhotoMask,PhotoWidth=source.PhotoWidth,PhotoHeight=source.PhotoHeight};
    }
}
public sealed class DepthBrushSession
{
    /// <summary>
    /// Undo and redo hold whole copies of the edit array; strokeStart is the snapshot taken when a
    /// stroke begins.
    /// </summary>
    readonly DepthMeshResult baseline;float[]? strokeStart;readonly List<float[]> undo=[],redo=[];readonly int historyLimit;
    public float[] Edits{get;private set;}
    public bool CanUndo=>undo.Count>0;public bool CanRedo=>redo.Count>0;public bool InStroke=>strokeStart!=null;
    public DepthBrushSession(DepthMeshResult baseline,float[]? edits)
    {
        // The edits are cloned so the caller's array is never changed; for a 1024×1024 image each
        // snapshot is 4 MiB, giving a history limit of 16.
        this.baseline=baseline;Edits=edits==null?new float[baseline.Depth.Length]:(float[])edits.Clone();DepthEditing.Validate(Edits,baseline.Depth.Length);
        // Depth stroke snapshots can reach 4 MiB each on a high-resolution
        // image. A RAM-budget cap keeps ordinary projects responsive while
        // preventing a few long sessions from pinning hundreds of MiB.
        historyLimit=Math.Clamp(64*1024*1024/(Edits.Length*4),2,40);
    }
    public DepthMeshResult Preview()=>DepthEditing.Apply(baseline,Edits);
    /// <summary>
    /// A nested BeginStroke keeps the first snapshot, so the whole stroke undoes as one step.
    /// </summary>
    public void BeginStroke(){if(strokeStart==null)strokeStart=(float[])Edits.Clone();}
    public void EndStroke()
    {
        if(strokeStart==null)return;
        // A stroke that changed nothing adds no history; a real change drops the redo branch.
        if(!strokeStart.AsSpan().SequenceEqual(Edits)){undo.Add(strokeStart);redo.Clear();Trim();}
        strokeStart=null;
    }
    /// <summary>
    /// Oldest undo steps are dropped first, and redo steps only once undo is empty.
    /// </summary>
    void Trim(){while(undo.Count+redo.Count>historyLimit){if(undo.Count>0)undo.RemoveAt(0);else redo.RemoveAt(0);}}
    /// <summary>
    /// Any open stroke is closed first, so its changes become an undo step before being undone.
    /// </summary>
    public void Undo(){EndStroke();if(!CanUndo)return;redo.Add(Edits);Edits=undo[^1];undo.RemoveAt(undo.Count-1);}
    public void Redo(){EndStroke();if(!CanRedo)return;undo.Add(Edits);Edits=redo[^1];redo.RemoveAt(redo.Count-1);}
    /// <summary>
    /// Clearing is recorded as a stroke, so it is undoable, and it adds nothing if the edits are
    /// already zero.
    /// </summary>
    public void Reset(){BeginStroke();Edits=new float[Edits.Length];EndStroke();}
    public void Stamp(double cx,double cy,double radius,double strength,DepthBrush brush)
    {
        if(!double.IsFinite(cx+cy+radius+strength)||radius<1||strength<=0||strength>1)throw new ArgumentException("Invalid depth brush settings.");
        if(!InStroke)throw new InvalidOperationException("Begin a stroke first.");
        int width=baseline.Width,height=baseline.Height;
        // Smooth reads neighbours from a snapshot so pixels already changed by this stamp do not
        // feed into later ones.
        var before=brush==DepthBrush.Smooth?(float[])Edits.Clone():null;
        for(int y=Math.Max(0,(int)Math.Floor(cy-radius));y<=Math.Min(height-1,(int)Math.Ceiling(cy+radius));y++)
            for(int x=Math.Max(0,(int)Math.Floor(cx-radius));x<=Math.Min(width-1,(int)Math.Ceiling(cx+radius));x++)
            {
                int i=y*width+x;if(baseline.Mask[i]<128)continue;
                double d2=((x-cx)*(x-cx)+(y-cy)*(y-cy))/(radius*radius);if(d2>=1)continue;
                // Falloff is 1 at the centre and 0 at the rim; at half the radius d2 is .25,
                // giving .5625.
                double fall=(1-d2)*(1-d2);
                double current=Math.Clamp(baseline.Depth[i]+Edits[i],0,1);
                double target;
                if(before!=null)
                {
                    // Distance-weighted average of nearby masked depth. This
                    // smooths the subject while leaving background pixels
                    // out of the average.
                    double sum=0,weight=0;
                    for(int dy=-2;dy<=2;dy++)for(int dx=-2;dx<=2;dx++)
                    {
                        int nx=x+dx,ny=y+dy;
                        // The weight never ends at zero, because the centre pixel is itself masked
                        // and adds weight 1.
                        if((uint)nx<(uint)width&&(uint)ny<(uint)height&&baseline.Mask[ny*width+nx]>=128)
                        {
                            double w=Math.Exp(-(dx*dx+dy*dy)/4.0);
                            sum+=Math.Clamp(baseline.Depth[ny*width+nx]+before[ny*width+nx],0,1)*w;weight+=w;
                        }
                    }
                    target=current+(sum/weight-current)*fall*strength;
                }
                else target=current+(brush==DepthBrush.Raise?1:-1)*0.08*strength*fall;
                // Stored as an offset from the baseline, and the clamped target keeps baseline
                // plus offset within 0 to 1.
                Edits[i]=(float)(Math.Clamp(target,0,1)-baseline.Depth[i]);
            }
    }
}

public enum DepthBrush { Raise, Lower, Smooth }
