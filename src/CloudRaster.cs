namespace TalmeLor;
public static class CloudRaster{
 public static byte[] Render(System.Collections.Generic.IReadOnlyList<CloudPoint> points,int width,int height,double viewWidth,double yaw,double pitch,double spacing,double exposure,CloudPoint target=default,int textPointCount=0,bool softHighlights=false){
  // The marks simulate beam overlap; the final clamp prevents bright photos
  // from turning into a white fog that hides the photographic gray structure.
  if(width is<1 or>2400||height is<1 or>2400||!double.IsFinite(viewWidth)||viewWidth<=0||!double.IsFinite(exposure)
   ||exposure<.1||exposure>5||!double.IsFinite(spacing)||spacing<=0||!double.IsFinite(yaw)||!double.IsFinite(pitch))throw new ArgumentException("Invalid cloud preview settings.");
  double ay=yaw*Math.PI/180,ap=pitch*Math.PI/180,cy=Math.Cos(ay),sy=Math.Sin(ay),cp=Math.Cos(ap),sp=Math.Sin(ap);
  // Pixels per millimetre; for example 1200 px across a 60 mm view gives 20.
  double ppmm=width/viewWidth;
  // All particles have equal physical size; each point's contribution is
  // proportional to the area it covers at the chosen point spacing.
  double energy=Math.Clamp(spacing*spacing*ppmm*ppmm*1.6,.001,4);
  var light=new float[width*height];
  void Add(int x,int y,double weight){if((uint)x<(uint)width&&(uint)y<(uint)height)light[y*width+x]+=(float)(weight*energy);}
  // The loop sets energy again for every point, so the value set before the loop is always
  // replaced.
  for(int i=0;i<points.Count;i++){var p=points[i];double dx=p.X-target.X,dy=p.Y-target.Y,dz=p.Z-target.Z;
   // Text points use a fixed dot area instead of the photo point spacing.
   energy=Math.Clamp((i<textPointCount?.09:spacing*spacing)*ppmm*ppmm*1.6,.001,4);
   // Rotates by yaw about the vertical axis, then by pitch, around target; screen Y is flipped and
   // shifted half a pixel so that pixel centres line up.
   double px=width/2.0+(dx*cy-dz*sy)*ppmm-.5,py=height/2.0-(-dx*sy*sp+dy*cp-dz*cy*sp)*ppmm-.5;
   // The lower bound of -1 keeps points whose bilinear splat still reaches the first row or
   // column.
   if(double.IsFinite(px)&&double.IsFinite(py)&&px>=-1&&px<width&&py>=-1&&py<height){int x=(int)Math.Floor(px),y=(int)Math.Floor(py);double fx=px-x,fy=py-y;
    Add(x,y,(1-fx)*(1-fy));Add(x+1,y,fx*(1-fy));Add(x,y+1,(1-fx)*fy);Add(x+1,y+1,fx*fy);}}
  var bgra=new byte[width*height*4];
  for(int i=0;i<light.Length;i++){
   // Alpha stops at 0.98, so even saturated pixels stay slightly see-through; soft highlights use
   // 1-exp so they approach that limit gradually.
   const byte InkR=202,InkG=222,InkB=243;double visible=softHighlights?1-Math.Exp(-light[i]*exposure):light[i]*exposure;byte v=(byte)Math.Round(255*Math.Clamp(visible,0,.98));
   bgra[i*4]=InkB;bgra[i*4+1]=InkG;bgra[i*4+2]=InkR;bgra[i*4+3]=v;}
  return bgra;}
}
public readonly record struct CloudPoint(double X,double Y,double Z);
