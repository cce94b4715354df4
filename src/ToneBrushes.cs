/*
 * Holds a 256×256 grid of tone offsets in the range -0.5 to 0.5 and applies it to values from 0 to
 * 1 by bilinear sampling. A session edits its own copy of the grid with masked, feathered dabs,
 * grouped into strokes by Begin and End, and keeps at most 30 undo steps.
 */
using System.IO;
namespace TalmeLor;
public static class ToneBrushes
{
  public const int Size=256;
  public static void Validate(float[]? map)
  {
    if(map!=null&&(map.Length!=Size*Size||map.Any(v=>!float.IsFinite(v)||v<-.5f||v>.5f)))
      throw new InvalidDataException("Invalid tone brush map.");
  }
  public static double Apply(double value,double x,double y,float[]? map)
  {
    if(map==null)return value;
    // Cell centres sit at (i+0.5)/256, so x=0.5 gives fx=127.5, which blends cells 127 and 128
    // equally; positions at the edges clamp to the first or last cell.
    double fx=Math.Clamp(x*Size-.5,0,Size-1),fy=Math.Clamp(y*Size-.5,0,Size-1);
    int x0=(int)fx,y0=(int)fy,x1=Math.Min(Size-1,x0+1),y1=Math.Min(Size-1,y0+1);
    double tx=fx-x0,ty=fy-y0;
    double amount=(1-ty)*((1-tx)*map[y0*Size+x0]+tx*map[y0*Size+x1])+
      ty*((1-tx)*map[y1*Size+x0]+tx*map[y1*Size+x1]);
    // Positive offsets pull the value toward 1 and negative ones scale it toward 0: a value of 0.4
    // with +0.5 gives 0.7, and with -0.5 gives 0.2.
    return Math.Clamp(amount>=0?value+(1-value)*amount:value*(1+amount),0,1);
  }
}
public sealed class ToneBrushSession
{
  public float[] Map{get;}
  readonly List<float[]> undo=new();
  readonly List<float[]> redo=new();
  float[]? baseline,coverage;
  public bool CanUndo=>undo.Count>0;
  public bool CanRedo=>redo.Count>0;
  public ToneBrushSession(float[]? map)
  {
    ToneBrushes.Validate(map);
    Map=map==null?new float[ToneBrushes.Size*ToneBrushes.Size]:(float[])map.Clone();
  }
  public void Begin(){End();baseline=(float[])Map.Clone();coverage=new float[Map.Length];}
  public void Dab(double x,double y,double radiusX,double radiusY,double amount,byte[] mask,int width,int height,bool erase=false,double hardness=0)
  {
    if(baseline==null||coverage==null)return;
    if(!double.IsFinite(x+y+radiusX+radiusY+amount+hardness)||hardness<0||hardness>1||
      radiusX<=0||radiusY<=0||Math.Abs(amount)>.5)throw new ArgumentException("Invalid tone brush.");
    const int size=ToneBrushes.Size;
    int x1=Math.Min(size-1,(int)((x+radiusX)*size)),x0=Math.Max(0,(int)((x-radiusX)*size));
    int y1=Math.Min(size-1,(int)((y+radiusY)*size)),y0=Math.Max(0,(int)((y-radiusY)*size));
    for(int py=y0;py<=y1;py++)
      for(int px=x0;px<=x1;px++)
      {
        double sx=(px+.5)/size,sy=(py+.5)/size;
        int source=Math.Min(height-1,(int)(sy*height))*width+Math.Min(width-1,(int)(sx*width));
        // Cells whose centre falls on a mask pixel below 128 are left unchanged.
        if(mask[source]<128)continue;
        double dx=(sx-x)/radiusX,dy=(sy-y)/radiusY,distance=Math.Sqrt(dx*dx+dy*dy);
        if(distance>=1)continue;
        // With hardness 0.5 at distance 0.75, linear is 0.5, and the smoothstep below keeps it at
        // 0.5.
        double linear=hardness>=1?1:Math.Clamp((1-distance)/(1-hardness),0,1);
        double feather=linear*linear*(3-2*linear);
        int i=py*size+px;
        // Within one stroke each cell keeps only its strongest feather and is recomputed from the
        // stroke's baseline, so overlapping dabs do not stack.
        if(feather<=coverage[i])continue;
        coverage[i]=(float)feather;
        Map[i]=(float)Math.Clamp(erase?baseline[i]*(1-feather):baseline[i]+amount*feather,-.5,.5);
      }
  }
  public void End()
  {
    // Only a stroke that changed the map becomes an undo step, and any new step discards the redo
    // history.
    if(baseline!=null&&!baseline.AsSpan().SequenceEqual(Map))
    {
      undo.Add(baseline);
      if(undo.Count>30)undo.RemoveAt(0);
      redo.Clear();
    }
    baseline=null;coverage=null;
  }
  public void Undo()
  {
    End();
    if(!CanUndo)return;
    redo.Add((float[])Map.Clone());
    undo[^1].CopyTo(Map,0);undo.RemoveAt(undo.Count-1);
  }
  public void Redo()
  {
    End();
    if(!CanRedo)return;
    undo.Add((float[])Map.Clone());
    redo[^1].CopyTo(Map,0);redo.RemoveAt(redo.Count-1);
  }
  /// <summary>
  /// Clearing between Begin and End makes the reset itself an undoable step.
  /// </summary>
  public void Reset(){End();Begin();Array.Clear(Map);End();}
}
